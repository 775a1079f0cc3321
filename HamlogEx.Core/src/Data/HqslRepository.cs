/*
 * Keeps two tables: hqsl_user, holding a mail address and note per base callsign, and
 * hqsl_message, holding sent and received messages with an optional link to a QSO row. User
 * lookup, upsert and delete all pass the callsign through CallsignHelper.GetBaseCallsign, so
 * suffixed portable calls share one entry. Messages are stored by InsertMessage and checked for
 * duplicates by message id and direction with MessageExists. They are linked to a QSO later by
 * SetMessageQso and listed by SearchMessages. Each query takes the database's SyncRoot lock, and
 * timestamps are written by QsoRepository.FormatUtc and read back by ParseUtc.
 */
using System.Globalization;
using System.Text;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Data;

/// <summary>HQSL の送付/返送先エントリ（読み込んだ連絡先）。</summary>
public sealed record HqslUser(string Callsign, string Email, string Note);

/// <summary>HQSL の送受信メッセージ記録。</summary>
public sealed class HqslMessage
{
    /// <summary>
    /// Set by InsertMessage from the new row's id.
    /// </summary>
    public long Id { get; set; }
    /// <summary>"S"＝送信, "R"＝受信。</summary>
    public string Direction { get; set; } = "R";
    public string Callsign { get; set; } = string.Empty;
    public DateTime? QsoUtc { get; set; }
    public string Band { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string MessageId { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the time the object is created.
    /// </summary>
    public DateTime MessageUtc { get; set; } = DateTime.UtcNow;
    /// <summary>紐付いた QSO の ROWID（0＝未紐付け）。</summary>
    public long QsoId { get; set; }

    public bool IsSent => Direction == "S";
    public bool IsMatched => QsoId > 0;
}

/// <summary>
/// HQSL ユーザー登録情報（送付先のメールアドレス）と送受信メッセージ記録。
/// </summary>
public sealed class HqslRepository
{
    private readonly LogDatabase _db;
    internal HqslRepository(LogDatabase db) => _db = db;

    // --- users -------------------------------------------------------
    public HqslUser? FindUser(string callsign)
    {
        // 移動運用などの符号付きコールでも登録済みの基底コールで引けるよう、
        // 基底コールに正規化して照合する。
        string normalized = CallsignHelper.GetBaseCallsign(callsign);

        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand("SELECT callsign, email, note FROM hqsl_user WHERE callsign=@c;"))
        {
            cmd.AddParameter("@c", normalized);
            using var reader = cmd.ExecuteReader();
            // A NULL note reads back as an empty string, while callsign and email are read as
            // non-null strings.
            return reader.Read()
                ? new HqslUser(reader.GetString(0), reader.GetString(1), reader.GetStringOrEmpty(2))
                : null;
        }
    }

    public List<HqslUser> AllUsers()
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand("SELECT callsign, email, note FROM hqsl_user ORDER BY callsign;"))
        {
            var list = new List<HqslUser>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(new HqslUser(reader.GetString(0), reader.GetString(1), reader.GetStringOrEmpty(2)));
            return list;
        }
    }

    /// <summary>
    /// All rows go in one transaction, and each gets the current UTC time as updated_utc. If a base
    /// callsign appears twice in the input, the later entry's email and note remain.
    /// </summary>
    public void UpsertUsers(IEnumerable<HqslUser> users)
    {
        lock (_db.SyncRoot)
        using (var tx = _db.BeginTransaction())
        {
            foreach (HqslUser u in users)
            {
                using var cmd = _db.CreateCommand(
                    "INSERT INTO hqsl_user(callsign, email, note, updated_utc) VALUES(@c, @e, @n, @u)\n"
                    + "ON CONFLICT(callsign) DO UPDATE SET email=excluded.email, note=excluded.note, updated_utc=excluded.updated_utc;",
                    tx);
                // The email is trimmed but the note is stored exactly as given.
                cmd.AddParameter("@c", CallsignHelper.GetBaseCallsign(u.Callsign));
                cmd.AddParameter("@e", u.Email.Trim());
                cmd.AddParameter("@n", u.Note);
                cmd.AddParameter("@u", QsoRepository.FormatUtc(DateTime.UtcNow));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public void DeleteUser(string callsign)
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand("DELETE FROM hqsl_user WHERE callsign=@c;"))
        {
            cmd.AddParameter("@c", CallsignHelper.GetBaseCallsign(callsign));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>HQSL ユーザー登録情報ファイルの取り込み:「コールサイン,メールアドレス,備考」。<c>#</c> 行はコメント。
    /// 戻り値は取り込んだ人数。2 列未満の行と、2 列目に @ を含まない行（表題行）は読み飛ばす。</summary>
    public int ImportUsersCsv(string path)
    {
        Encoding enc = TextEncodingDetector.Detect(path, honorBom: false);
        var users = new List<HqslUser>();
        foreach (string line in File.ReadLines(path, enc))
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;
            List<string> f = CsvParser.ParseLine(line);
            // A line counts only when its second field contains '@', which drops a header line
            // such as "call,mail,note".
            if (f.Count < 2 || !f[1].Contains('@')) continue;   // 表題行（アドレスに @ が無い）
            users.Add(new HqslUser(f[0].Trim(), f[1].Trim(), f.Count > 2 ? f[2].Trim() : string.Empty));
        }
        // The count returned is accepted lines, not distinct callsigns: two lines for the same
        // base call give 2 but leave one row.
        UpsertUsers(users);
        return users.Count;
    }

    // --- messages ----------------------------------------------------
    public bool MessageExists(string messageId, string direction)
    {
        // An empty or null id returns false, so messages without an id are never treated as
        // duplicates.
        if (string.IsNullOrEmpty(messageId)) return false;
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand("SELECT COUNT(*) FROM hqsl_message WHERE message_id=@m AND direction=@d;"))
        {
            cmd.AddParameter("@m", messageId);
            cmd.AddParameter("@d", direction);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
    }

    /// <summary>
    /// The INSERT and the last_insert_rowid query run as one command under the lock, so the id
    /// returned belongs to this insert. That id is also written back into m.Id.
    /// </summary>
    public long InsertMessage(HqslMessage m)
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand(
            "INSERT INTO hqsl_message(direction, callsign, qso_utc, band, mode, email, subject, message_id, file_path, body, message_utc, qso_id)\n"
            + "VALUES(@d, @c, @q, @b, @mo, @e, @s, @mid, @f, @body, @mu, @qid);\n"
            + "SELECT last_insert_rowid();"))
        {
            cmd.AddParameter("@d", m.Direction);
            cmd.AddParameter("@c", m.Callsign);
            // A message without a QSO time stores NULL, which SearchMessages reads back as null.
            cmd.AddParameter("@q", m.QsoUtc.HasValue ? QsoRepository.FormatUtc(m.QsoUtc.Value) : null);
            cmd.AddParameter("@b", m.Band);
            cmd.AddParameter("@mo", m.Mode);
            cmd.AddParameter("@e", m.Email);
            cmd.AddParameter("@s", m.Subject);
            cmd.AddParameter("@mid", m.MessageId);
            cmd.AddParameter("@f", m.FilePath);
            cmd.AddParameter("@body", m.Body);
            cmd.AddParameter("@mu", QsoRepository.FormatUtc(m.MessageUtc));
            cmd.AddParameter("@qid", m.QsoId);
            m.Id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            return m.Id;
        }
    }

    public void SetMessageQso(long messageId, long qsoId)
    {
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand("UPDATE hqsl_message SET qso_id=@q WHERE id=@id;"))
        {
            cmd.AddParameter("@q", qsoId);
            cmd.AddParameter("@id", messageId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>メッセージを検索する。text はコールサイン接頭／件名／メールアドレス／本文の部分一致。
    /// direction は "S"/"R"/null（全部）。unmatchedOnly はまだ QSO が紐付いていないもの。</summary>
    public List<HqslMessage> SearchMessages(string? text, string? direction = null,
                                            bool unmatchedOnly = false, int limit = 1000)
    {
        // Clauses and their parameters are added together, so the command carries only the
        // parameters its WHERE text uses.
        var where = new List<string>();
        lock (_db.SyncRoot)
        using (var cmd = _db.CreateCommand(string.Empty))
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                where.Add("(callsign LIKE @c ESCAPE '\\' OR subject LIKE @t ESCAPE '\\' OR email LIKE @t ESCAPE '\\' OR body LIKE @t ESCAPE '\\')");
                // The callsign is matched as an uppercased prefix and the other fields as a
                // substring as typed, e.g. "ja1" gives "JA1%" for callsign and "%ja1%" for the
                // rest.
                cmd.AddParameter("@c", QsoRepository.EscapeLike(text.Trim().ToUpperInvariant()) + "%");
                cmd.AddParameter("@t", "%" + QsoRepository.EscapeLike(text.Trim()) + "%");
            }
            if (!string.IsNullOrEmpty(direction)) { where.Add("direction=@d"); cmd.AddParameter("@d", direction); }
            if (unmatchedOnly) where.Add("qso_id=0");
            // limit is an int written as invariant digits; in SQLite a negative LIMIT returns all
            // rows.
            cmd.CommandText = "SELECT id, direction, callsign, qso_utc, band, mode, email, subject, message_id, file_path, body, message_utc, qso_id FROM hqsl_message"
                              + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty)
                              + " ORDER BY message_utc DESC LIMIT " + limit.ToString(CultureInfo.InvariantCulture) + ";";

            var list = new List<HqslMessage>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new HqslMessage
                {
                    Id = reader.GetInt64(0), Direction = reader.GetString(1), Callsign = reader.GetString(2),
                    QsoUtc = ParseUtc(reader.GetStringOrNull(3)), Band = reader.GetStringOrEmpty(4), Mode = reader.GetStringOrEmpty(5),
                    Email = reader.GetStringOrEmpty(6), Subject = reader.GetStringOrEmpty(7), MessageId = reader.GetStringOrEmpty(8),
                    FilePath = reader.GetStringOrEmpty(9), Body = reader.GetStringOrEmpty(10), MessageUtc = ParseUtc(reader.GetStringOrNull(11)) ?? default,
                    QsoId = reader.GetInt64(12),
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Null or unparseable text gives null. Text without an offset is taken as UTC, and the
    /// result's Kind is forced to Utc.
    /// </summary>
    private static DateTime? ParseUtc(string? s) => s is not null
        && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)
            ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : null;
}
