/*
 * Stores and reads the area_code table of JCC/JCG codes, each row holding a name, a kind, optional
 * coordinates and an optional deleted marker. Reads take the database's SyncRoot lock, and the row
 * readers map rows through ReadCode. Writes take the same lock and raise Changed afterwards;
 * Upsert raises it only when some row was affected. CSV import runs ParseCsv, then ParseCsvFields,
 * then Upsert, and the file's column count decides whether a blank kind or deleted keeps the
 * stored value. Export goes through FormatCsvLine, whose column order matches ParseCsvFields, so
 * an exported file reads back unchanged.
 */
using System.Globalization;
using System.Text;
using HamlogEx.Core.IO;

namespace HamlogEx.Core.Data;

/// <summary>市区町村コード（JCC/JCG）の表 (code, name, kind, lat, lon, deleted)。</summary>
public sealed class AreaCodeRepository
{
    /// <summary>
    /// Column order shared by every full-row SELECT here; ReadCode reads columns by position 0 to
    /// 5, so reordering this list breaks every read.
    /// </summary>
    private const string Columns = "code, name, kind, lat, lon, deleted";

    private readonly LogDatabase _db;
    internal AreaCodeRepository(LogDatabase db) => _db = db;

    /// <summary>登録・編集・削除のたびに発火する。</summary>
    public event EventHandler? Changed;

    /// <summary>コード完全一致で 1 件引く。無ければ null（表に無いコード）。</summary>
    public AreaCode? Find(string code)
    {
        // A blank code returns null without a query; other codes are trimmed first, so " 1001 "
        // finds the row stored as "1001".
        if (string.IsNullOrWhiteSpace(code)) return null;
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand($"SELECT {Columns} FROM area_code WHERE code=@c;"))
        {
            cmd.AddParameter("@c", code.Trim());
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? ReadCode(reader) : null;
        }
    }

    /// <summary>コードの接頭一致または名称の部分一致で検索する（コード欄のコンボ用）。</summary>
    public List<AreaCode> Search(string prefix, int limit = 50)
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand(
            $"SELECT {Columns} FROM area_code WHERE code LIKE @p ESCAPE '\\' OR name LIKE @n ESCAPE '\\' ORDER BY code LIMIT @l;"))
        {
            // Escaping makes a typed % or _ match literally. The same escaped text is used as a
            // code prefix and as a name substring, e.g. "10" becomes "10%" for code and "%10%" for
            // name.
            string p = QsoRepository.EscapeLike(prefix.Trim());
            cmd.AddParameter("@p", p + "%");
            cmd.AddParameter("@n", "%" + p + "%");
            // The limit is applied in SQL after ORDER BY code, so the first matches in code order
            // are kept.
            cmd.AddParameter("@l", limit);
            var list = new List<AreaCode>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(ReadCode(reader));
            return list;
        }
    }

    /// <summary>全件をコード順に返す。</summary>
    public List<AreaCode> All()
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand($"SELECT {Columns} FROM area_code ORDER BY code;"))
        {
            var list = new List<AreaCode>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(ReadCode(reader));
            return list;
        }
    }

    /// <summary>表に登録されているコードの全一覧（コード順）。件数で頭打ちにしない。</summary>
    public List<string> AllCodes()
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand("SELECT code FROM area_code ORDER BY code;"))
        {
            var list = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(reader.GetString(0));
            return list;
        }
    }

    /// <summary>CSV の 1 行 → <see cref="AreaCode"/>（<see cref="ParseCsv"/> と画面側の一意性チェックが共有する）。</summary>
    public static AreaCode ParseCsvFields(IReadOnlyList<string> f)
    {
        // Coordinates are kept only as a pair: both columns must exist, parse in invariant culture
        // and be in range. For "35.6" and "200", longitude fails the range test, so both stay
        // null.
        double? lat = null, lon = null;
        if (f.Count > 4
            && double.TryParse(f[3].Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double la) && la is >= -90 and <= 90
            && double.TryParse(f[4].Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double lo) && lo is >= -180 and <= 180)
        { lat = la; lon = lo; }
        // A blank sixth column becomes null rather than an empty string, which Upsert's COALESCE
        // then treats as not given.
        string? deleted = f.Count > 5 && !string.IsNullOrWhiteSpace(f[5]) ? f[5].Trim() : null;
        // f[0] and f[1] are read without a count check, so callers must pass at least two fields
        // (ParseCsv does). A missing kind becomes an empty string, which keepMissingDetails treats
        // as not given.
        return new AreaCode(f[0].Trim(), f[1].Trim(), f.Count > 2 ? f[2].Trim() : string.Empty,
                            lat, lon, deleted);
    }

    /// <summary>市区町村コード（JCC/JCG）の CSV を 1 ファイル読み込んで登録する。</summary>
    public int ImportCsv(string path)
    {
        // The whole file is held in a list because it is scanned twice: once for the column-count
        // test and once by ParseCsv.
        Encoding enc = TextEncodingDetector.Detect(path, honorBom: true);
        List<string> all = File.ReadLines(path, enc).ToList();

        // データ行がすべて 6 列以上なら新形式。旧形式（5 列）のファイルでは、
        // 欠けている kind・deleted を既存の値のまま残す。
        bool sixColumns = all
            .Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith('#'))
            .All(l => CsvParser.ParseLine(l).Count >= 6);
        // One data line with fewer than six fields puts the whole file into keep-existing mode for
        // kind and deleted. The return value is the sum of affected rows reported by Upsert.
        return Upsert(ParseCsv(all), addOnly: false, keepMissingDetails: !sixColumns);
    }

    /// <summary>市区町村コード（JCC/JCG）の CSV 行を読む。#始まり・空行・欠損は無視する。
    /// 5 列（旧形式: code,name,kind,lat,lon）と 6 列の両方を読み、lat/lon は範囲外を空扱いとする。</summary>
    public static List<AreaCode> ParseCsv(IEnumerable<string> lines)
    {
        var list = new List<AreaCode>();
        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;
            List<string> f = CsvParser.ParseLine(line);
            // Lines with fewer than two fields or a blank code are dropped without being counted,
            // e.g. ",name".
            if (f.Count < 2 || string.IsNullOrWhiteSpace(f[0])) continue;
            list.Add(ParseCsvFields(f));
        }
        return list;
    }

    /// <summary>CSV に 1 行書く（<see cref="ExportCsv"/> と画面側の衝突比較・ステージングが
    /// <b>同じ行どうし</b>を見比べるために共有する）。並びは<see cref="ParseCsv"/>と必ず対。</summary>
    public static string FormatCsvLine(AreaCode c) => CsvParser.FormatLine(
    [
        c.Code,
        c.Name,
        c.Kind,
        c.Latitude is double a ? a.ToString("0.######", CultureInfo.InvariantCulture) : string.Empty,
        c.Longitude is double o ? o.ToString("0.######", CultureInfo.InvariantCulture) : string.Empty,
        c.Deleted ?? string.Empty,
    ], false);

    /// <summary>市区町村コード（JCC/JCG）の CSV へ書き出す。UTF-8（BOM 付き）で書く
    /// （行の並びは <paramref name="codes"/> のままにする。渡さなければコード順の全件）。6 列
    /// （code,name,kind,lat,lon,deleted）で書く。</summary>
    public void ExportCsv(string path, IEnumerable<AreaCode>? codes = null)
    {
        // The header starts with '#', so ParseCsv skips it, and ImportCsv leaves it out of the
        // six-column test.
        var sb = new StringBuilder();
        sb.AppendLine("# code,name,kind,lat,lon,deleted");
        // Codes passed in are written in the order given; null falls back to All(), which is in
        // code order.
        foreach (AreaCode c in codes ?? All())
            sb.AppendLine(FormatCsvLine(c));
        // The file is written with a BOM, which ImportCsv's encoding detection is told to honour.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>アセンブリに埋め込んだ内蔵の市区町村コード表（JCC/JCG）を登録する。
    /// <see cref="AreaCodeMergeMode.Replace"/> は座標も含めて上書きする（表に無いコードは残す）。</summary>
    public int ImportBundled(AreaCodeMergeMode mode = AreaCodeMergeMode.AddMissing)
    {
        // BundledAreaCodes caches the parsed table, so repeated calls do not parse the resource
        // again.
        IReadOnlyList<AreaCode> bundled = BundledAreaCodes.Load();
        // AddMissing inserts only unknown codes. Other non-Replace modes update existing codes but
        // keep stored coordinates when a bundled row has none.
        if (mode != AreaCodeMergeMode.Replace)
            return Upsert(bundled, addOnly: mode == AreaCodeMergeMode.AddMissing);
        // Replace overwrites kind, deleted and coordinates with the bundled values, clearing
        // coordinates the bundled row lacks. The empty deletion list leaves codes outside the
        // bundle in place.
        SaveChanges(bundled, []);
        // For Replace, the count returned is the bundled row count, not the number of rows
        // affected.
        return bundled.Count;
    }

    /// <summary>
    /// Columns are read by position in the order of Columns. An empty deleted string is turned into
    /// null, so a row not marked deleted always reads back as null.
    /// </summary>
    private static AreaCode ReadCode(System.Data.Common.DbDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetStringOrEmpty(2),
        r.IsDBNull(3) ? null : Convert.ToDouble(r.GetValue(3), CultureInfo.InvariantCulture),
        r.IsDBNull(4) ? null : Convert.ToDouble(r.GetValue(4), CultureInfo.InvariantCulture),
        r.IsDBNull(5) ? null : r.GetString(5) is { Length: > 0 } d ? d : null);

    public int Count()
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand("SELECT COUNT(*) FROM area_code;"))
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes all codes in one transaction. With addOnly, INSERT OR IGNORE leaves existing codes
    /// untouched, and only new rows count. Otherwise name is always overwritten, coordinates are
    /// merged with COALESCE, and kind and deleted follow keepMissingDetails.
    /// </summary>
    public int Upsert(IEnumerable<AreaCode> codes,
                      bool addOnly = false,
                      bool keepMissingDetails = false)
    {
        // Under keepMissingDetails, an empty incoming kind keeps the stored kind and a null
        // incoming deleted keeps the stored marker; otherwise both are overwritten.
        string kindSql = keepMissingDetails
            ? "CASE WHEN excluded.kind = '' THEN area_code.kind ELSE excluded.kind END"
            : "excluded.kind";
        string deletedSql = keepMissingDetails
            ? "COALESCE(excluded.deleted, area_code.deleted)"
            : "excluded.deleted";
        // 座標は妥当な組（緯度・経度の両方）があるときだけ渡し、更新時は渡したときだけ上書きする
        // （渡さなければ既存の値を残す）。addOnly のときは既存のコードに触れない。
        int affected = 0;
        lock (_db.SyncRoot)
        using (var tx = _db.BeginTransaction())
        {
            foreach (AreaCode c in codes)
            {
                string sql = addOnly
                    ? "INSERT OR IGNORE INTO area_code(code, name, kind, lat, lon, deleted) VALUES(@c, @n, @k, @lat, @lon, @d);"
                    : "INSERT INTO area_code(code, name, kind, lat, lon, deleted) VALUES(@c, @n, @k, @lat, @lon, @d)\n"
                      + $"ON CONFLICT(code) DO UPDATE SET name=excluded.name, kind={kindSql}, deleted={deletedSql},\n"
                      + "    lat=COALESCE(excluded.lat, area_code.lat), lon=COALESCE(excluded.lon, area_code.lon);";
                using var cmd = _db.CreateCommand(sql, tx);
                cmd.AddParameter("@c", c.Code);
                cmd.AddParameter("@n", c.Name);
                cmd.AddParameter("@k", c.Kind);
                // Rows without a location send null for both, and the COALESCE in the update keeps
                // the stored pair.
                cmd.AddParameter("@lat", c.HasLocation ? c.Latitude : null);
                cmd.AddParameter("@lon", c.HasLocation ? c.Longitude : null);
                cmd.AddParameter("@d", c.IsDeleted ? c.Deleted!.Trim() : null);
                // An ignored insert reports zero rows, so affected counts only rows actually
                // inserted or updated.
                affected += cmd.ExecuteNonQuery();
            }
            // Commit happens before Changed is raised, so handlers see the written rows. An
            // exception in the loop never reaches Commit.
            tx.Commit();
        }
        // An addOnly run in which every code already exists changes nothing and raises no event.
        if (affected > 0) Changed?.Invoke(this, EventArgs.Empty);
        return affected;
    }

    /// <summary>管理画面の取り込みステージングを「保存」で一括保存する。新規・更新を UPSERT し、
    /// <paramref name="deleted"/>（元から DB にあったのに表から外したコード）は DB から
    /// 実際に削除する（Upsert は削除しない）。1 トランザクションで、途中で失敗すれば何も書かれない。
    /// kind・deleted・座標は渡された値で上書きする。</summary>
    public void SaveChanges(IEnumerable<AreaCode> saved, IEnumerable<string> deleted)
    {
        lock (_db.SyncRoot)
        using (var tx = _db.BeginTransaction())
        {
            // Deletions run before the upserts, so a code listed in both ends up present with the
            // saved values.
            foreach (string code in deleted)
            {
                using var del = _db.CreateCommand("DELETE FROM area_code WHERE code=@c;", tx);
                del.AddParameter("@c", code.Trim());
                del.ExecuteNonQuery();
            }
            // Unlike Upsert, every field is trimmed and overwritten, so a saved row without a
            // location clears any stored coordinates.
            foreach (AreaCode c in saved)
            {
                using var cmd = _db.CreateCommand(
                    "INSERT INTO area_code(code, name, kind, lat, lon, deleted) VALUES(@c, @n, @k, @lat, @lon, @d)\n"
                    + "ON CONFLICT(code) DO UPDATE SET name=excluded.name, kind=excluded.kind, "
                    + "lat=excluded.lat, lon=excluded.lon, deleted=excluded.deleted;", tx);
                cmd.AddParameter("@c", c.Code.Trim());
                cmd.AddParameter("@n", c.Name.Trim());
                cmd.AddParameter("@k", c.Kind.Trim());
                cmd.AddParameter("@lat", c.HasLocation ? c.Latitude : null);
                cmd.AddParameter("@lon", c.HasLocation ? c.Longitude : null);
                cmd.AddParameter("@d", c.IsDeleted ? c.Deleted!.Trim() : null);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // Raised even when both lists are empty.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>座標を 1 件上書きする（null なら NULL に戻す）。</summary>
    public void SetLocation(string code, double? lat, double? lon)
    {
        // An unknown code updates no row without any error, yet Changed still fires. No range
        // check is made here, and lat and lon are stored independently.
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand(
            "UPDATE area_code SET lat=@lat, lon=@lon WHERE code=@c;"))
        {
            cmd.AddParameter("@c", code.Trim());
            cmd.AddParameter("@lat", lat);
            cmd.AddParameter("@lon", lon);
            cmd.ExecuteNonQuery();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>座標が入っている件数（取得結果の件数の案内用）。</summary>
    public int CountWithLocation()
    {
        // Rows with only one of the two coordinates are not counted.
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand(
            "SELECT COUNT(*) FROM area_code WHERE lat IS NOT NULL AND lon IS NOT NULL;"))
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
