// Stands in for the TQSL program (tqsl / tqsl.exe) in command-line mode: a small script that knows the station locations it was set up with,
// reads the ADIF file it is given, signs the QSOs it has not signed before (remembering them in its folder), prints one line and exits with TQSL's code.
namespace HamlogEx.Stubs;

public sealed class TqslStub
{
    private readonly string _argsFile;

    /// <summary>Writes the program into <paramref name="folder"/>, set up with <paramref name="locations"/>.</summary>
    public TqslStub(string folder, params string[] locations)
    {
        Directory.CreateDirectory(folder);
        _argsFile = System.IO.Path.Combine(folder, "tqsl-args.txt");
        File.WriteAllLines(System.IO.Path.Combine(folder, "locations.txt"), locations);
        // 0 all signed, 9 some signed before, 8 all signed before, 4 (a TQSL error) for an unknown location or an unreadable file.
        if (OperatingSystem.IsWindows())
        {
            Path = System.IO.Path.Combine(folder, "tqsl.cmd");
            File.WriteAllText(Path, "@powershell -NoProfile -ExecutionPolicy Bypass -File \"%~dp0tqsl.ps1\" %*\r\n@exit /b %errorlevel%\r\n");
            File.WriteAllText(System.IO.Path.Combine(folder, "tqsl.ps1"), $$"""
                $dir = '{{folder}}'
                $args | Set-Content "$dir\tqsl-args.txt"
                $loc = $args[[array]::IndexOf($args, '-l') + 1]; $file = $args[-1]
                if (-not (Get-Content "$dir\locations.txt" | Where-Object { $_ -ceq $loc })) { "TQSL stand-in: no station location '$loc'"; exit 4 }
                try { $text = [IO.File]::ReadAllText($file) } catch { "TQSL stand-in: cannot read '$file'"; exit 4 }
                $seen = "$dir\signed.txt"; $done = @(if (Test-Path $seen) { Get-Content $seen }); $fresh = 0; $dup = 0
                foreach ($r in ($text -split '<eoh>', 2)[-1] -split '<eor>') {
                    $f = @{}; foreach ($m in [regex]::Matches($r, '<(\w+):(\d+)[^>]*>')) { $f[$m.Groups[1].Value.ToUpper()] = $r.Substring($m.Index + $m.Length, [int]$m.Groups[2].Value) }
                    if (-not $f.CALL) { continue }
                    $k = "$loc|" + "$($f.CALL)|$($f.QSO_DATE)|$($f.TIME_ON)|$($f.BAND)|$($f.MODE)".ToUpper()
                    if ($done -contains $k) { $dup++ } else { $fresh++; $done += $k; Add-Content $seen $k }
                }
                "TQSL stand-in: signed $fresh QSOs, $dup signed before"
                exit $(if (-not $fresh) { 8 } elseif ($dup) { 9 } else { 0 })
                """);
        }
        else
        {
            Path = System.IO.Path.Combine(folder, "tqsl");
            File.WriteAllText(Path, $$"""
                #!/bin/sh
                dir='{{folder}}' loc=
                printf '%s\n' "$@" > "$dir/tqsl-args.txt"
                while [ $# -gt 1 ]; do [ "$1" = -l ] && loc=$2; shift; done
                grep -qxF -- "$loc" "$dir/locations.txt" || { echo "TQSL stand-in: no station location '$loc'"; exit 4; }
                [ -r "$1" ] || { echo "TQSL stand-in: cannot read '$1'"; exit 4; }
                touch "$dir/signed.txt"
                exec awk -v loc="$loc" -v seen="$dir/signed.txt" '
                function f(n, s) { if (!match(toupper($0), "<" n ":[0-9]+")) return ""; s = substr($0, RSTART + RLENGTH)
                    return substr(s, index(s, ">") + 1, substr($0, RSTART + length(n) + 2, RLENGTH - length(n) - 2)) }
                BEGIN { while ((getline k < seen) > 0) done[k] = 1; close(seen); RS = "<[Ee][Oo][Rr]>" }
                { sub(/^.*<[Ee][Oo][Hh]>/, ""); k = loc "|" toupper(f("CALL") "|" f("QSO_DATE") "|" f("TIME_ON") "|" f("BAND") "|" f("MODE")) }
                f("CALL") == "" { next }
                k in done { dup++; next }
                { done[k] = 1; fresh++; print k >> seen }
                END { print "TQSL stand-in: signed " (fresh + 0) " QSOs, " (dup + 0) " signed before"; exit (!fresh ? 8 : dup ? 9 : 0) }' "$1"

                """);
            File.SetUnixFileMode(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>Path of the program to run.</summary>
    public string Path { get; }

    /// <summary>The arguments of the last run, one per entry.</summary>
    public string[] Arguments => File.ReadAllLines(_argsFile);
}
