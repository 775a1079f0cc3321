/*
 * Stores watch entries in their own watch table through LogDatabase. Every database call holds
 * _db.SyncRoot. Changed is raised after a write, once the lock is released. Add inserts and prunes
 * inside one transaction, so the table is trimmed to its capacity with each insert, keeping the
 * newest rows by utc and then id. Capacity is always clamped to MinCapacity..MaxCapacity. Bind and
 * Read convert between WatchEntry and the column layout; FindByCallsign and Query return lists
 * newest first by default.
 */
using System.Data.Common;
using System.Globalization;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Data;

/// <summary>
/// ワッチ（手入力の聞いた局、交信していない局）。
/// QSO とは別テーブルで、WatchEntry.ToQso / FromQso で相互変換できる。
/// </summary>
public sealed class WatchRepository
{
    /// <summary>
    /// Any requested capacity is clamped into this range. Example: 500 becomes 2000 and 50000
    /// becomes 10000.
    /// </summary>
    public const int MinCapacity = 2000;
    public const int MaxCapacity = 10000;

    private readonly LogDatabase _db;

    /// <summary>
    /// Raised after Add, Update and non-empty Delete even when no row changed; Prune raises it only
    /// when rows were removed.
    /// </summary>
    public event EventHandler? Changed;

    internal WatchRepository(LogDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Without a capacity argument, every Add trims the table to the 2000 newest entries.
    /// </summary>
    public long Add(WatchEntry e, int capacity = MinCapacity)
    {
        long id;
        lock (_db.SyncRoot)
        {
            using (DbTransaction tx = _db.BeginTransaction())
            {
                using (DbCommand cmd = _db.CreateCommand(
                    "INSERT INTO watch (callsign, base_callsign, utc, freq_mhz, band, mode, rst, name, qth, code, grid, remarks)\n" +
                    "VALUES (@c, @b, @u, @f, @band, @m, @rst, @n, @q, @code, @g, @r);\n" +
                    "SELECT last_insert_rowid();", tx))
                {
                    Bind(cmd, e);
                    // The scalar is the new row's id, read from SQLite's last_insert_rowid() in
                    // the same command.
                    id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }

                // Pruning shares the insert's transaction, so both take effect together on Commit.
                PruneCore(capacity, tx);
                tx.Commit();
            }
        }

        // Set only after commit; if any step throws, e.Id keeps its old value and no event is
        // raised.
        e.Id = id;
        Changed?.Invoke(this, EventArgs.Empty);
        return id;
    }

    /// <summary>
    /// A single statement with no transaction; an Id that matches no row changes nothing, and
    /// Changed is still raised.
    /// </summary>
    public void Update(WatchEntry e)
    {
        lock (_db.SyncRoot)
        {
            using DbCommand cmd = _db.CreateCommand(
                "UPDATE watch SET callsign=@c, base_callsign=@b, utc=@u, freq_mhz=@f, band=@band, mode=@m, rst=@rst,\n" +
                "                 name=@n, qth=@q, code=@code, grid=@g, remarks=@r\n" +
                "WHERE id=@id;");
            Bind(cmd, e);
            cmd.AddParameter("@id", e.Id);
            cmd.ExecuteNonQuery();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Delete(IEnumerable<long> ids)
    {
        // The ids are materialized once; an empty sequence returns without touching the database
        // or raising Changed.
        List<long> list = ids.ToList();
        if (list.Count == 0) return;

        lock (_db.SyncRoot)
        {
            using DbTransaction tx = _db.BeginTransaction();
            foreach (long id in list)
            {
                using DbCommand cmd = _db.CreateCommand("DELETE FROM watch WHERE id=@id;", tx);
                cmd.AddParameter("@id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public int Prune(int capacity)
    {
        int removed;
        lock (_db.SyncRoot)
        {
            // Runs without a transaction and returns the number of rows deleted.
            removed = PruneCore(capacity, null);
        }
        if (removed > 0) Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    private int PruneCore(int capacity, DbTransaction? tx)
    {
        capacity = Math.Clamp(capacity, MinCapacity, MaxCapacity);
        using DbCommand cmd = _db.CreateCommand(
            "DELETE FROM watch WHERE id NOT IN (SELECT id FROM watch ORDER BY utc DESC, id DESC LIMIT @cap);", tx);
        cmd.AddParameter("@cap", capacity);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>ベースコール一致検索（サフィックス・接頭辞違いを含む）。新しい順。</summary>
    public List<WatchEntry> FindByCallsign(string callsign, int limit = 20)
    {
        string baseCall = CallsignHelper.GetBaseCallsign(callsign);
        // An input with an empty base callsign returns an empty list without a query.
        if (baseCall.Length == 0) return new List<WatchEntry>();

        lock (_db.SyncRoot)
        {
            using DbCommand cmd = _db.CreateCommand(
                "SELECT " + Columns + " FROM watch WHERE base_callsign=@b ORDER BY utc DESC, id DESC LIMIT @l;");
            cmd.AddParameter("@b", baseCall);
            cmd.AddParameter("@l", limit);
            return Read(cmd);
        }
    }

    /// <summary>コール・名前・QTH・備考の部分一致検索。新しい順または古い順。</summary>
    public List<WatchEntry> Query(string? search = null, bool descending = true, int limit = 10000)
    {
        lock (_db.SyncRoot)
        {
            string where = string.Empty;
            using DbCommand cmd = _db.CreateCommand(string.Empty);
            if (!string.IsNullOrWhiteSpace(search))
            {
                where = @"WHERE callsign LIKE @s ESCAPE '\' OR name LIKE @s ESCAPE '\' OR qth LIKE @s ESCAPE '\' OR remarks LIKE @s ESCAPE '\'";
                // The term is escaped, wrapped in %, and matched as a substring in callsign, name,
                // qth or remarks, with backslash declared as the LIKE escape.
                cmd.AddParameter("@s", "%" + QsoRepository.EscapeLike(search.Trim()) + "%");
            }

            // The same direction applies to id, so entries with equal times keep a stable order.
            string order = descending ? "DESC" : "ASC";
            cmd.CommandText = $"SELECT {Columns} FROM watch {where} ORDER BY utc {order}, id {order} LIMIT @l;";
            cmd.AddParameter("@l", limit);
            return Read(cmd);
        }
    }

    public int Count()
    {
        lock (_db.SyncRoot)
        {
            using DbCommand cmd = _db.CreateCommand("SELECT COUNT(*) FROM watch;");
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The column order must match the indexes in Read; base_callsign is not selected.
    /// </summary>
    private const string Columns = "id, callsign, utc, freq_mhz, band, mode, rst, name, qth, code, grid, remarks";

    private static void Bind(DbCommand cmd, WatchEntry e)
    {
        // Callsign is trimmed and uppercased on write, while @b comes from the BaseCallsign
        // property.
        cmd.AddParameter("@c", e.Callsign.Trim().ToUpperInvariant());
        cmd.AddParameter("@b", e.BaseCallsign);
        cmd.AddParameter("@u", QsoRepository.FormatUtc(e.Utc));
        // Frequency is stored as invariant text, or null when absent; Read parses it back and
        // leaves null if the text is empty or unparsable.
        cmd.AddParameter("@f", e.FrequencyMHz?.ToString(CultureInfo.InvariantCulture));
        cmd.AddParameter("@band", e.Band);
        cmd.AddParameter("@m", e.Mode);
        cmd.AddParameter("@rst", e.Rst);
        cmd.AddParameter("@n", e.Name);
        cmd.AddParameter("@q", e.Qth);
        cmd.AddParameter("@code", e.Code);
        cmd.AddParameter("@g", e.GridLocator);
        cmd.AddParameter("@r", e.Remarks);
    }

    private static List<WatchEntry> Read(DbCommand cmd)
    {
        var list = new List<WatchEntry>();
        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var e = new WatchEntry
            {
                Id = reader.GetInt64(0),
                Callsign = reader.GetStringOrEmpty(1),
                Utc = QsoRepository.ParseUtc(reader.GetStringOrEmpty(2)),
                Band = reader.GetStringOrEmpty(4),
                Mode = reader.GetStringOrEmpty(5),
                Rst = reader.GetStringOrEmpty(6),
                Name = reader.GetStringOrEmpty(7),
                Qth = reader.GetStringOrEmpty(8),
                Code = reader.GetStringOrEmpty(9),
                GridLocator = reader.GetStringOrEmpty(10),
                Remarks = reader.GetStringOrEmpty(11)
            };
            if (decimal.TryParse(reader.GetStringOrEmpty(3), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out decimal f))
            {
                e.FrequencyMHz = f;
            }
            list.Add(e);
        }
        return list;
    }
}
