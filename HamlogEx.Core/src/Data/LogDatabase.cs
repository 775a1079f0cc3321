using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace HamlogEx.Core.Data;

/// <summary>
/// One open .hxlog log file.
///
/// Threading: metadata, schema and backup access is serialized through SyncRoot.
/// </summary>
public sealed class LogDatabase : IDisposable
{
    public const string FileExtension = ".hxlog";
    public const int SchemaVersion = 6;

    private readonly DbConnection _connection;

    public string FilePath { get; }
    public QsoRepository Qsos { get; }
    public AreaCodeRepository AreaCodes { get; }
    public HqslRepository Hqsl { get; }
    public WatchRepository Watches { get; }
    internal readonly object SyncRoot = new();

    private LogDatabase(string filePath, DbConnection connection)
    {
        FilePath = filePath;
        _connection = connection;
        Qsos = new QsoRepository(this);
        AreaCodes = new AreaCodeRepository(this);
        Hqsl = new HqslRepository(this);
        Watches = new WatchRepository(this);
    }

    /// <summary>Open or create a .hxlog file on disk.</summary>
    public static LogDatabase Open(string filePath)
    {
        var fullPath = Path.GetFullPath(filePath);
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        };
        var connection = new SqliteConnection(builder.ToString());

        return Open(fullPath, connection);
    }

    /// <summary>
    /// Open the log on a caller-supplied connection, so that a log on disk and an in-memory log go through the same schema bootstrap and repositories. displayPath is the name the database exposes as FilePath; the connection gets opened when it is not already.
    /// </summary>
    public static LogDatabase Open(string displayPath, DbConnection connection)
    {
        if (connection.State != ConnectionState.Open)
            connection.Open();

        var db = new LogDatabase(displayPath, connection);
        try
        {
            db.Initialize();
        }
        catch
        {
            db.Dispose(); // don't leak the connection on a failed bootstrap
            throw;
        }

        return db;
    }

    private void Initialize()
    {
        lock (SyncRoot)
        {
            // journal_mode is a no-op on an in-memory database (SQLite keeps it on "memory"), so the pragma is harmless there.
            ExecuteNonQuery("PRAGMA journal_mode=WAL;");
            // SQLite keeps foreign-key enforcement per connection, so it has to be switched on
            // every time a log is opened.
            ExecuteNonQuery("PRAGMA foreign_keys=ON;");

            // Runs before reading the version because it creates the meta table that GetMeta
            // queries; on a new file it creates qso without the later columns, which the
            // migrations below then add.
            ExecuteNonQuery(Schema.CreateTables);

            // Migration path: columns added in later versions are added via ALTER TABLE to older log files.
            var version = GetMeta("schema_version");
            // Stays 0 for a new file, and TryParse also leaves 0 for an unparseable value, so
            // every migration runs in both cases and schema_version is then rewritten as the
            // current version.
            var storedVersion = 0;
            if (version is null)
            {
                SetMeta("created_utc", DateTime.UtcNow.ToString("O"));
            }
            else if (int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out storedVersion)
                     && storedVersion > SchemaVersion)
            {
                // Refuse a newer file rather than stamping it back to SchemaVersion at the end and
                // hiding columns this code does not know.
                throw new InvalidOperationException(
                    $"This log file was created by a newer version of HamlogEx (schema {storedVersion}).");
            }

            // Each step is idempotent and runs in ascending order, so a file at version 3 runs
            // only steps 4 to 6.
            if (storedVersion < 2)
                MigrateToV2();

            if (storedVersion < 3)
                MigrateToV3();

            if (storedVersion < 4)
                MigrateToV4();

            if (storedVersion < 5)
                MigrateToV5();

            if (storedVersion < 6)
                MigrateToV6();

            // Written only after every migration has succeeded; if one throws, the stored version
            // stays as it was and the next open retries.
            SetMeta("schema_version", SchemaVersion.ToString());
        }
    }

    private void MigrateToV2()
    {
        var existing = GetColumns("qso");
        foreach (var (column, ddl) in Schema.V2QsoColumns)
        {
            if (!existing.Contains(column))
                ExecuteNonQuery($"ALTER TABLE qso ADD COLUMN {column} {ddl};");
        }

        // Runs after the column loop because V2Tables indexes qso.dxcc_prefix, which older files
        // only get from that loop.
        ExecuteNonQuery(Schema.V2Tables);
    }

    /// <summary>
    /// v3 additions: watch table + area_code center coordinates (lat/lon) used for map markers.
    /// </summary>
    private void MigrateToV3()
    {
        var ac = GetColumns("area_code");
        if (!ac.Contains("lat")) ExecuteNonQuery("ALTER TABLE area_code ADD COLUMN lat REAL;");
        if (!ac.Contains("lon")) ExecuteNonQuery("ALTER TABLE area_code ADD COLUMN lon REAL;");
        ExecuteNonQuery(Schema.V3Tables);
    }

    /// <summary>
    /// v4 addition: an area_code.deleted column, marking an area code as removed from the official catalog.
    /// Nullable, so existing rows read back as not deleted.
    /// </summary>
    private void MigrateToV4()
    {
        var ac = GetColumns("area_code");
        if (!ac.Contains("deleted")) ExecuteNonQuery("ALTER TABLE area_code ADD COLUMN deleted TEXT;");
    }

    /// <summary>
    /// v6 additions: the contest/award reference and rapid-entry columns of <see cref="Schema.V6QsoColumns"/>, plus an index on contest_id.
    /// Idempotent: each column is added only when absent.
    /// </summary>
    private void MigrateToV6()
    {
        var existing = GetColumns("qso");
        foreach (var (column, ddl) in Schema.V6QsoColumns)
        {
            if (!existing.Contains(column))
                ExecuteNonQuery($"ALTER TABLE qso ADD COLUMN {column} {ddl};");
        }

        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS ix_qso_contest ON qso(contest_id);");
    }

    /// <summary>
    /// v5 addition: the <c>qsl_marks</c> column, a free-text field of QSL proof marks per QSO.
    /// Idempotent: added only when absent.
    /// </summary>
    private void MigrateToV5()
    {
        var existing = GetColumns("qso");
        if (!existing.Contains("qsl_marks"))
            ExecuteNonQuery("ALTER TABLE qso ADD COLUMN qsl_marks TEXT NOT NULL DEFAULT '';");
    }

    private HashSet<string> GetColumns(string table)
    {
        // SQLite identifiers are case-insensitive, so a column stored as "LAT" still counts as
        // present.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = CreateCommand($"PRAGMA table_info({table});");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            set.Add(reader.GetString(1));
        return set;
    }

    internal DbCommand CreateCommand(string sql, DbTransaction? transaction = null)
    {
        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
        // unless that transaction is set here.
        cmd.Transaction = transaction;
        return cmd;
    }

    internal DbTransaction BeginTransaction() => _connection.BeginTransaction();

    /// <summary>
    /// Takes no lock and no transaction; callers that need serialization hold SyncRoot themselves,
    /// as Initialize does.
    /// </summary>
    internal int ExecuteNonQuery(string sql)
    {
        using var cmd = CreateCommand(sql);
        return cmd.ExecuteNonQuery();
    }

    public string? GetMeta(string key)
    {
        lock (SyncRoot)
        {
            using var cmd = CreateCommand("SELECT value FROM meta WHERE key = @k;");
            cmd.AddParameter("@k", key);
            // Yields null both for a missing key and for a non-text value.
            return cmd.ExecuteScalar() as string;
        }
    }

    public void SetMeta(string key, string value)
    {
        lock (SyncRoot)
        {
            // This is an upsert, so setting an existing key replaces its value instead of failing
            // on the primary key.
            using var cmd = CreateCommand(
                "INSERT INTO meta(key, value) VALUES(@k, @v) " +
                "ON CONFLICT(key) DO UPDATE SET value = excluded.value;");
            cmd.AddParameter("@k", key);
            cmd.AddParameter("@v", value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Produces a single-file (WAL-merged) backup of this log through <c>VACUUM INTO</c>.
    ///
    /// Writes the destination atomically: the snapshot goes to <c>destinationPath + ".tmp"</c> and then replaces the destination with an overwrite move, so a crash mid-write leaves at most a stray <c>.tmp</c> and never a truncated backup at the final name.
    /// </summary>
    public void BackupTo(string destinationPath)
    {
        var target = Path.GetFullPath(destinationPath);
        // Copying the log onto itself would destroy the live file, so this is rejected before any
        // file is touched.
        if (string.Equals(target, Path.GetFullPath(FilePath), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The backup destination must be different from the log file.", nameof(destinationPath));

        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var staging = target + ".tmp";
        // VACUUM INTO fails when its target file already exists, so a leftover staging file from
        // an earlier crash is removed first.
        if (File.Exists(staging))
            File.Delete(staging);

        lock (SyncRoot)
        {
            using var cmd = CreateCommand("VACUUM INTO @path;");
            cmd.AddParameter("@path", staging);
            cmd.ExecuteNonQuery();
        }

        // Runs outside the lock because only the snapshot itself needs the connection.
        File.Move(staging, target, overwrite: true);
    }

    public void Dispose()
    {
        lock (SyncRoot)
        {
            try
            {
                // A TRUNCATE checkpoint writes the WAL back into the main file and empties it, so
                // the .hxlog stands alone after close.
                if (_connection.State == ConnectionState.Open)
                {
                    using var cmd = _connection.CreateCommand();
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (DbException)
            {
                // Ignore errors when closing.
            }

            // Runs even when the checkpoint failed, because DbException is swallowed above; Open
            // also relies on this after a failed bootstrap.
            _connection.Dispose();
            // Microsoft.Data.Sqlite connections return to pool on Dispose — without an explicit
            // ClearPool the file handle in the pool can keep the .hxlog locked against rename/delete.
            if (_connection is SqliteConnection sqliteConnection)
                SqliteConnection.ClearPool(sqliteConnection);
        }
    }
}

internal static class Schema
{
    public const string CreateTables = """
        CREATE TABLE IF NOT EXISTS meta (
            key   TEXT PRIMARY KEY,
            value TEXT
        );

        CREATE TABLE IF NOT EXISTS qso (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            callsign         TEXT NOT NULL,
            base_callsign    TEXT NOT NULL,
            start_utc        TEXT NOT NULL,
            rst_sent         TEXT NOT NULL DEFAULT '',
            rst_rcvd         TEXT NOT NULL DEFAULT '',
            freq_mhz         TEXT,
            band             TEXT NOT NULL DEFAULT '',
            mode             TEXT NOT NULL DEFAULT '',
            code             TEXT NOT NULL DEFAULT '',
            grid             TEXT NOT NULL DEFAULT '',
            qsl_via          TEXT NOT NULL DEFAULT 'J',
            qsl_sent         INTEGER NOT NULL DEFAULT 0,
            qsl_rcvd         INTEGER NOT NULL DEFAULT 0,
            qsl_sent_date    TEXT,
            qsl_rcvd_date    TEXT,
            name             TEXT NOT NULL DEFAULT '',
            qth              TEXT NOT NULL DEFAULT '',
            remarks1         TEXT NOT NULL DEFAULT '',
            remarks2         TEXT NOT NULL DEFAULT '',
            station_callsign TEXT NOT NULL DEFAULT '',
            tx_power         TEXT NOT NULL DEFAULT '',
            created_utc      TEXT NOT NULL,
            updated_utc      TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_qso_base_callsign ON qso(base_callsign);
        CREATE INDEX IF NOT EXISTS ix_qso_start_utc     ON qso(start_utc);
        CREATE INDEX IF NOT EXISTS ix_qso_code          ON qso(code);

        CREATE TABLE IF NOT EXISTS area_code (
            code TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            kind TEXT NOT NULL DEFAULT ''
        );
        """;

    public const string V2Tables = """
        CREATE INDEX IF NOT EXISTS ix_qso_dxcc_prefix ON qso(dxcc_prefix);

        CREATE TABLE IF NOT EXISTS hqsl_user (
            callsign   TEXT PRIMARY KEY,
            email      TEXT NOT NULL,
            note       TEXT NOT NULL DEFAULT '',
            updated_utc TEXT NOT NULL DEFAULT ''
        );

        CREATE TABLE IF NOT EXISTS hqsl_message (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            direction    TEXT NOT NULL,
            callsign     TEXT NOT NULL,
            qso_utc      TEXT,
            band         TEXT NOT NULL DEFAULT '',
            mode         TEXT NOT NULL DEFAULT '',
            email        TEXT NOT NULL DEFAULT '',
            subject      TEXT NOT NULL DEFAULT '',
            message_id   TEXT NOT NULL DEFAULT '',
            file_path    TEXT NOT NULL DEFAULT '',
            body         TEXT NOT NULL DEFAULT '',
            message_utc  TEXT NOT NULL,
            qso_id       INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ix_hqsl_message_callsign ON hqsl_message(callsign);
        CREATE UNIQUE INDEX IF NOT EXISTS ix_hqsl_message_msgid ON hqsl_message(message_id, direction) WHERE message_id <> '';
        """;

    public const string V3Tables = """
        CREATE TABLE IF NOT EXISTS watch (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            callsign      TEXT NOT NULL,
            base_callsign TEXT NOT NULL,
            utc           TEXT NOT NULL,
            freq_mhz      TEXT,
            band          TEXT NOT NULL DEFAULT '',
            mode          TEXT NOT NULL DEFAULT '',
            rst           TEXT NOT NULL DEFAULT '',
            name          TEXT NOT NULL DEFAULT '',
            qth           TEXT NOT NULL DEFAULT '',
            code          TEXT NOT NULL DEFAULT '',
            grid          TEXT NOT NULL DEFAULT '',
            remarks       TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX IF NOT EXISTS ix_watch_base_callsign ON watch(base_callsign);
        CREATE INDEX IF NOT EXISTS ix_watch_utc ON watch(utc);
        """;

    // v2 per-QSO columns: entity/zone data and electronic QSL states.
    public static readonly (string Column, string Ddl)[] V2QsoColumns =
    {
        ("country", "TEXT NOT NULL DEFAULT ''"),
        ("dxcc", "INTEGER NOT NULL DEFAULT 0"),
        ("dxcc_prefix", "TEXT NOT NULL DEFAULT ''"),
        ("cont", "TEXT NOT NULL DEFAULT ''"),
        ("cqz", "INTEGER NOT NULL DEFAULT 0"),
        ("ituz", "INTEGER NOT NULL DEFAULT 0"),
        ("state", "TEXT NOT NULL DEFAULT ''"),
        ("wpx", "TEXT NOT NULL DEFAULT ''"),
        ("eqsl_sent", "INTEGER NOT NULL DEFAULT 0"),
        ("eqsl_rcvd", "INTEGER NOT NULL DEFAULT 0"),
        ("lotw_sent", "INTEGER NOT NULL DEFAULT 0"),
        ("lotw_rcvd", "INTEGER NOT NULL DEFAULT 0"),
        ("hqsl_sent", "INTEGER NOT NULL DEFAULT 0"),
        ("hqsl_sent_date", "TEXT"),
        ("hqsl_rcvd", "INTEGER NOT NULL DEFAULT 0"),
        ("hqsl_rcvd_date", "TEXT"),
        ("source", "TEXT NOT NULL DEFAULT ''"),
    };

    /// <summary>
    /// v6 contest/award reference and rapid-entry columns. Added only when absent; the defaults mean "not applicable", so no existing row needs backfilling.
    /// </summary>
    public static readonly (string Column, string Ddl)[] V6QsoColumns =
    {
        ("pota", "TEXT NOT NULL DEFAULT ''"),
        ("sota", "TEXT NOT NULL DEFAULT ''"),
        ("wwff", "TEXT NOT NULL DEFAULT ''"),
        ("iota", "TEXT NOT NULL DEFAULT ''"),
        ("my_pota", "TEXT NOT NULL DEFAULT ''"),
        ("my_sota", "TEXT NOT NULL DEFAULT ''"),
        ("my_wwff", "TEXT NOT NULL DEFAULT ''"),
        ("contest_id", "TEXT NOT NULL DEFAULT ''"),
        ("stx", "TEXT NOT NULL DEFAULT ''"),
        ("srx", "TEXT NOT NULL DEFAULT ''"),
        ("stx_string", "TEXT NOT NULL DEFAULT ''"),
        ("srx_string", "TEXT NOT NULL DEFAULT ''"),
        ("clublog_sent", "INTEGER NOT NULL DEFAULT 0"),
        ("qrz_sent", "INTEGER NOT NULL DEFAULT 0"),
    };
}

internal static class DbCommandExtensions
{
    public static DbParameter AddParameter(this DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // ADO.NET parameters need DBNull.Value to send SQL NULL, so a null value is mapped to it
        // here.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
        return p;
    }

    public static string GetStringOrEmpty(this DbDataReader r, int ordinal)
        => r.IsDBNull(ordinal) ? string.Empty : r.GetString(ordinal);

    public static string? GetStringOrNull(this DbDataReader r, int ordinal)
        => r.IsDBNull(ordinal) ? null : r.GetString(ordinal);
}
