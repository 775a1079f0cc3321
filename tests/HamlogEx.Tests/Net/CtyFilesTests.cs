/*
 * Tests the search order of CtyFiles.TryLoad: an explicit path first, then cty.dat, then cty.csv
 * in the given directory. Files that don't parse are skipped, and the out parameter reports which
 * file was used. Dat and Csv hold the same Japan entry in the two formats. Only the CSV form
 * carries the DXCC number 339.
 */
using HamlogEx.Core.Dx;

namespace HamlogEx.Tests.Net;

public sealed class CtyFilesTests
{
    /// <summary>
    /// The prefix list continues on an indented line that ends with ';'.
    /// </summary>
    private const string Dat = "Japan: 25: 45: AS: 36.40: -138.38: -9.0: JA:\n    JA,JE,JH,7K;\n";
    private const string Csv = "JA,Japan,339,AS,25,45,36.40,-138.38,-9.0,JA JE JH 7K;\n";

    [Fact]
    public void LoadsTheFirstUsableFileInSearchOrder()
    {
        var dir = Directory.CreateTempSubdirectory("hamlogex-cty").FullName;
        try
        {
            // DownloadAsync が置く AppData の cty.dat は cty.csv より先に読まれる。
            File.WriteAllText(Path.Combine(dir, "cty.dat"), Dat);
            File.WriteAllText(Path.Combine(dir, "cty.csv"), Csv);
            var missing = Path.Combine(dir, "none.dat");
            // The explicit path is missing, so the search falls through to the directory, where
            // cty.dat is chosen over cty.csv.
            var db = CtyFiles.TryLoad(missing, dir, out var from);
            Assert.Equal((Path.Combine(dir, "cty.dat"), "Japan"), (from, db?.Lookup("JH1ABC")?.Entity.Name));

            // 中身の無いファイルは飛ばす。
            File.WriteAllText(Path.Combine(dir, "cty.dat"), "<html>not found</html>");
            // A null explicit path is accepted.
            db = CtyFiles.TryLoad(null, dir, out from);
            // Dxcc 339 proves the CSV was read after the HTML text in cty.dat failed to parse.
            Assert.Equal((Path.Combine(dir, "cty.csv"), 339), (from, db?.Lookup("7K1ABC")?.Entity.Dxcc));

            // Once the explicit file exists, it is used ahead of both directory files.
            File.WriteAllText(missing, Dat);
            CtyFiles.TryLoad(missing, dir, out from);
            Assert.Equal(missing, from);
        }
        finally { Directory.Delete(dir, true); }
    }
}
