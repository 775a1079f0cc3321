/*
 * Stores and reads amateur-radio contact records (Qso objects) in the SQLite "qso" table through a
 * shared LogDatabase. Each public method holds the database's SyncRoot lock around its commands,
 * and multi-row writes run inside a transaction that commits at the end. Full-row inserts and
 * updates bind every field through BindValues. Narrower UPDATE statements cover DX info, QSL
 * fields, online-upload flags and area-code QTH fills. Reads select the fixed Columns list and
 * rebuild objects with Map, which depends on that column order by ordinal. Times are stored as
 * fixed-width invariant UTC text, so SQL text comparisons on start_utc follow time order, and
 * write methods raise Changed after releasing the lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using HamlogEx.Core.Contest;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;
using Microsoft.Data.Sqlite;

namespace HamlogEx.Core.Data;

/// <summary>
/// Repository for the QSO log table.
/// </summary>
public sealed class QsoRepository
{
    /// <summary>
    /// Shared database; its SyncRoot is the lock every method here takes before creating or running
    /// a command.
    /// </summary>
    private readonly LogDatabase _db;

    /// Column list for every QSO read (always index-bind).
    private const string Columns =
        """
        id, callsign, base_callsign, start_utc, rst_sent, rst_rcvd, freq_mhz, band, mode, code, grid,
        qsl_via, qsl_sent, qsl_rcvd, qsl_sent_date, qsl_rcvd_date, name, qth, remarks1, remarks2,
        station_callsign, tx_power, created_utc, updated_utc,
        country, dxcc, dxcc_prefix, cont, cqz, ituz, state, wpx,
        eqsl_sent, eqsl_rcvd, lotw_sent, lotw_rcvd, hqsl_sent, hqsl_sent_date, hqsl_rcvd, hqsl_rcvd_date, source,
        qsl_marks,
        pota, sota, wwff, iota, my_pota, my_sota, my_wwff, contest_id, stx, srx, stx_string, srx_string, clublog_sent, qrz_sent
        """;

    internal QsoRepository(LogDatabase db) => _db = db;

    /// Raised (on the calling thread) whenever QSO data changes.
    public event EventHandler? Changed;

    /// <summary>Inserts a QSO and assigns its record number back to <paramref name="qso"/>.</summary>
    public long Insert(Qso qso)
    {
        long id;
        // The lock covers only the single INSERT, which runs without an explicit transaction
        // because null is passed.
        lock (_db.SyncRoot)
        {
            id = InsertCore(qso, null);
        }
        // Changed fires after the lock is released, so subscribers run outside it.
        Changed?.Invoke(this, EventArgs.Empty);
        return id;
    }
    /// <summary>Default batch size for <see cref="InsertMany(IEnumerable{Qso}, IProgress{int}, CancellationToken)"/>.</summary>
    public const int DefaultInsertBatch = 500;

    /// <summary>
    /// Inserts many QSOs and assigns their record numbers back. Inserts are committed in
    /// batches (<see cref="DefaultInsertBatch"/> per batch) so memory stays bounded for very large
    /// imports. <paramref name="progress"/> reports the cumulative number of rows imported so
    /// far (at batch boundaries).
    ///
    /// On cancellation or error: the in-flight batch is rolled back, and all previously
    /// committed batches are compensated with a DELETE so the caller can treat the import
    /// as atomic. Cancellation is thus rollback "not instantaneous" — the response is
    /// bounded by the time it takes to issue that DELETE.
    /// </summary>
    public int InsertMany(IEnumerable<Qso> qsos, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
        => InsertMany(qsos, DefaultInsertBatch, progress, cancellationToken);

    /// <inheritdoc cref="InsertMany(IEnumerable{Qso}, IProgress{int}, CancellationToken)"/>
    public int InsertMany(IEnumerable<Qso> qsos, int batchSize,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // total counts rows in committed batches only; committedQsos keeps those objects so a
        // later failure can delete them again by Id.
        var total = 0;
        var committedQsos = new List<Qso>();
        try
        {
            // Math.Max(1, batchSize) keeps Chunk from throwing on zero or negative sizes; for
            // example, 1,200 QSOs with size 500 give batches of 500, 500 and 200.
            foreach (var batch in qsos.Chunk(Math.Max(1, batchSize)))
            {
                // Cancellation is checked before each batch and again before each row, so a cancel
                // lands mid-batch at the next row.
                cancellationToken.ThrowIfCancellationRequested();
                var batchInserted = new List<Qso>();
                // The lock is taken per batch, so other callers can run between batches while the
                // import is in progress.
                lock (_db.SyncRoot)
                {
                    // The using declaration disposes the transaction when the lock block exits; if
                    // Commit was not reached, disposal rolls the batch back.
                    using var tx = _db.BeginTransaction();
                    try
                    {
                        foreach (var qso in batch)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            InsertCore(qso, tx);
                            batchInserted.Add(qso);
                        }
                        tx.Commit();
                    }
                    catch
                    {
                        // InsertCore already wrote rowids into these objects, but the batch is
                        // being rolled back, so they are reset to 0, the value Update and
                        // UpdateMany reject as unsaved.
                        foreach (var inserted in batchInserted) inserted.Id = 0;
                        throw;
                    }
                }
                // Rows join committedQsos only after Commit succeeds, so the compensating DELETE
                // never targets ids from a rolled-back batch.
                committedQsos.AddRange(batchInserted);
                total += batchInserted.Count;
                // Progress is cumulative at batch ends: with 1,200 rows and size 500, it reports
                // 500, 1000 and 1200.
                progress?.Report(total);
            }
        }
        catch
        {
            // Compensating DELETE so a partially-imported run is fully undone.
            if (committedQsos.Count > 0)
            {
                // Runs only when earlier batches were committed. A DbException or
                // InvalidOperationException here is written to debug output and swallowed, so the
                // original exception is still rethrown below; in that case the Ids are not reset.
                try
                {
                    lock (_db.SyncRoot)
                    {
                        using var tx = _db.BeginTransaction();
                        // Ids are chunked at DefaultInsertBatch per DELETE to bound the IN list.
                        // Each id is a long formatted with the invariant culture, so the inlined
                        // list holds only digits and commas.
                        foreach (var idChunk in committedQsos.Select(q => q.Id).Chunk(DefaultInsertBatch))
                        {
                            using var cmd = _db.CreateCommand(
                                $"DELETE FROM qso WHERE id IN ({string.Join(",", idChunk.Select(i => i.ToString(CultureInfo.InvariantCulture)))});");
                            cmd.Transaction = tx;
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                    // Reached only after the DELETE transaction commits, marking the objects
                    // unsaved again.
                    foreach (var q in committedQsos) q.Id = 0;
                }
                catch (Exception rollbackEx) when (rollbackEx is DbException or InvalidOperationException)
                {
                    System.Diagnostics.Debug.WriteLine(rollbackEx);
                }
                // Raised whether or not the compensation succeeded, since committed batches
                // changed the table in the meantime.
                Changed?.Invoke(this, EventArgs.Empty);
            }
            // Rethrows the original exception, including OperationCanceledException from a
            // cancelled token.
            throw;
        }
        // On success Changed fires once for the whole import, even when the input was empty and
        // total is 0.
        Changed?.Invoke(this, EventArgs.Empty);
        return total;
    }

    /// <summary>
    /// Callers must hold SyncRoot. An existing CreatedUtc (for example, one carried by an imported
    /// record) is kept, and only a default value is replaced with now; UpdatedUtc is always set to
    /// now. The INSERT and the SELECT of last_insert_rowid() run as one command, so the returned id
    /// belongs to this insert on this connection.
    /// </summary>
    private long InsertCore(Qso q, DbTransaction? tx)
    {
        var now = DateTime.UtcNow;
        if (q.CreatedUtc == default) q.CreatedUtc = now;
        q.UpdatedUtc = now;
        using var cmd = _db.CreateCommand(
            """
            INSERT INTO qso (callsign, base_callsign, start_utc, rst_sent, rst_rcvd, freq_mhz, band, mode, code, grid,
                             qsl_via, qsl_sent, qsl_rcvd, qsl_sent_date, qsl_rcvd_date, name, qth, remarks1, remarks2,
                             station_callsign, tx_power, created_utc, updated_utc,
                             country, dxcc, dxcc_prefix, cont, cqz, ituz, state, wpx,
                             eqsl_sent, eqsl_rcvd, lotw_sent, lotw_rcvd, hqsl_sent, hqsl_sent_date, hqsl_rcvd, hqsl_rcvd_date, source, qsl_marks,
                             pota, sota, wwff, iota, my_pota, my_sota, my_wwff, contest_id, stx, srx, stx_string, srx_string, clublog_sent, qrz_sent)
            VALUES (@callsign, @base, @start, @rs, @rr, @freq, @band, @mode, @code, @grid,
                    @via, @sent, @rcvd, @sentDate, @rcvdDate, @name, @qth, @rmk1, @rmk2,
                    @station, @power, @created, @updated,
                    @country, @dxcc, @dxccPfx, @cont, @cqz, @ituz, @state, @wpx,
                    @eqslS, @eqslR, @lotwS, @lotwR, @hqslS, @hqslSDate, @hqslR, @hqslRDate, @source, @marks,
                    @pota, @sota, @wwff, @iota, @myPota, @mySota, @myWwff, @contest, @stx, @srx, @stxStr, @srxStr, @clublogS, @qrzS);
            SELECT last_insert_rowid();
            """, tx);
        BindValues(cmd, q);
        // The value comes from the trailing SELECT, converted with the invariant culture and
        // written back to q.Id so the caller's object can later be passed to Update.
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        q.Id = id;
        return id;
    }

    /// <summary>Updates an existing QSO (matched by <see cref="Qso.Id"/>).</summary>
    public void Update(Qso q)
    {
        // Id 0 or below means the object was never inserted, or was reset after a failed import.
        if (q.Id <= 0) throw new ArgumentException("QSO has not been saved yet.", nameof(q));
        lock (_db.SyncRoot)
        {
            // The stamp is set inside the lock and before BindValues, so the stored updated_utc
            // and the object's UpdatedUtc are the same value.
            q.UpdatedUtc = DateTime.UtcNow;
            using var cmd = _db.CreateCommand(UpdateSql);
            BindValues(cmd, q);
            // BindValues does not bind @id; UpdateSql's WHERE clause needs it. If no row has this
            // id, nothing is updated, no error is raised, and Changed still fires.
            cmd.AddParameter("@id", q.Id);
            cmd.ExecuteNonQuery();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Updates many existing QSOs (matched by <see cref="Qso.Id"/>) within one
    /// transaction — much faster than calling <see cref="Update"/> per row for bulk actions.</summary>
    public int UpdateMany(IEnumerable<Qso> qsos)
    {
        var count = 0;
        lock (_db.SyncRoot)
        {
            using var tx = _db.BeginTransaction();
            // One timestamp is shared by every row in the call.
            var now = DateTime.UtcNow;
            foreach (var q in qsos)
            {
                // Throwing here leaves the transaction uncommitted, so disposal rolls back the
                // rows already updated in this call. Those objects still keep the new UpdatedUtc
                // in memory.
                if (q.Id <= 0) throw new ArgumentException("QSO has not been saved yet.", nameof(qsos));
                q.UpdatedUtc = now;
                using var cmd = _db.CreateCommand(UpdateSql, tx);
                BindValues(cmd, q);
                cmd.AddParameter("@id", q.Id);
                // count sums affected rows, so ids that no longer exist add 0 instead of failing.
                count += cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // Changed fires only when at least one row was actually updated.
        if (count > 0) Changed?.Invoke(this, EventArgs.Empty);
        return count;
    }

    /// <summary>
    /// Overwrites only the derived DX columns (country, DXCC, CQ/ITU zone, WPX prefix) for
    /// many QSOs, keeping everything else. Used by the DX rebuild; much faster than <see
    /// cref="UpdateMany"/> because it touches seven columns instead of the full row.
    /// </summary>
    public int UpdateDxInfo(IEnumerable<Qso> qsos, IProgress<int>? progress = null)
    {
        // Only the seven DX columns are written; updated_utc is left unchanged and Id is not
        // validated, so an Id of 0 simply matches no row.
        var count = 0;
        lock (_db.SyncRoot)
        {
            using var tx = _db.BeginTransaction();
            foreach (var q in qsos)
            {
                using var cmd = _db.CreateCommand(
                    """
                    UPDATE qso SET country=@country, dxcc=@dxcc, dxcc_prefix=@dxccPfx, cont=@cont, cqz=@cqz, ituz=@ituz, wpx=@wpx
                    WHERE id=@id;
                    """, tx);
                cmd.AddParameter("@country", q.Country);
                cmd.AddParameter("@dxcc", q.Dxcc);
                cmd.AddParameter("@dxccPfx", q.DxccPrefix);
                cmd.AddParameter("@cont", q.Continent);
                cmd.AddParameter("@cqz", q.CqZone);
                cmd.AddParameter("@ituz", q.ItuZone);
                cmd.AddParameter("@wpx", q.WpxPrefix);
                cmd.AddParameter("@id", q.Id);
                cmd.ExecuteNonQuery();
                // Progress is reported every 1,000 rows. For 2,500 rows it reports 1000 and 2000
                // only, and the final count is reported only when it is a multiple of 1000.
                if (++count % 1000 == 0) progress?.Report(count);
            }
            tx.Commit();
        }
        // Raised unconditionally, even for an empty sequence.
        Changed?.Invoke(this, EventArgs.Empty);
        return count;
    }

    /// <summary>
    /// Finds a duplicate of the given callsign within a UTC time window.
    /// Candidates can be matched against the base callsign index.
    /// </summary>
    public List<Qso> FindNear(string callsign, DateTime utc, TimeSpan tolerance)
    {
        // Matching on the base callsign lets calls with a portable suffix find each other through
        // the base_callsign column.
        var baseCall = CallsignHelper.GetBaseCallsign(callsign);
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(
                $"SELECT {Columns} FROM qso WHERE base_callsign=@b AND start_utc>=@from AND start_utc<=@to ORDER BY start_utc;");
            cmd.AddParameter("@b", baseCall);
            // Both window ends are inclusive: 12:00 with a 5-minute tolerance matches 11:55:00
            // through 12:05:00. The text comparison works because FormatUtc output is fixed-width.
            cmd.AddParameter("@from", FormatUtc(utc - tolerance));
            cmd.AddParameter("@to", FormatUtc(utc + tolerance));
            var list = new List<Qso>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Map(r));
            return list;
        }
    }

    /// <summary>
    /// Marks the given QSOs as uploaded to / confirmed by an online service:
    /// sets the service's balloon flag (eQSL/LoTW *_SENT or *_RCVD).
    /// </summary>
    public void MarkOnline(IEnumerable<long> ids, OnlineService service, bool received = false)
    {
        // The column name is interpolated into SQL, but it can only be one of four fixed literals.
        // Asking for received on ClubLog or QRZ falls through to the throwing arm.
        var col = service switch
        {
            OnlineService.Eqsl => received ? "eqsl_rcvd" : "eqsl_sent",
            OnlineService.Lotw => received ? "lotw_rcvd" : "lotw_sent",
            OnlineService.Clublog when !received => "clublog_sent", // ClubLog has no confirmation column
            OnlineService.Qrz when !received => "qrz_sent", // QRZ has no confirmation column
            _ => throw new ArgumentOutOfRangeException(nameof(service)),
        };
        // Non-positive and repeated ids are dropped. If none remain, no transaction is opened and
        // Changed is not raised.
        var list = ids.Where(id => id > 0).Distinct().ToList();
        if (list.Count == 0) return;
        lock (_db.SyncRoot)
        {
            using var tx = _db.BeginTransaction();
            foreach (var id in list)
            {
                using var cmd = _db.CreateCommand($"UPDATE qso SET {col}=1, updated_utc=@updated WHERE id=@id;", tx);
                // Each row gets its own timestamp taken as it is updated, unlike UpdateMany's
                // single shared stamp.
                cmd.AddParameter("@updated", FormatUtc(DateTime.UtcNow));
                cmd.AddParameter("@id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Updates QSL fields only for the given QSOs.</summary>
    public void UpdateQsl(IEnumerable<Qso> qsos)
    {
        // Writes only the QSL-related group plus updated_utc. The object's own UpdatedUtc is not
        // changed, ids are not validated, and Changed fires even for an empty sequence.
        lock (_db.SyncRoot)
        {
            using var tx = _db.BeginTransaction();
            foreach (var q in qsos)
            {
                using var cmd = _db.CreateCommand(
                    """
                    UPDATE qso SET qsl_via=@via, qsl_sent=@sent, qsl_rcvd=@rcvd, qsl_sent_date=@sentDate,
                        qsl_rcvd_date=@rcvdDate, eqsl_sent=@eqslS, eqsl_rcvd=@eqslR, lotw_sent=@lotwS, lotw_rcvd=@lotwR,
                        hqsl_sent=@hqslS, hqsl_sent_date=@hqslSDate, hqsl_rcvd=@hqslR, hqsl_rcvd_date=@hqslRDate,
                        qsl_marks=@marks, updated_utc=@updated WHERE id=@id;
                    """, tx);
                cmd.AddParameter("@eqslS", q.EqslSent ? 1 : 0);
                cmd.AddParameter("@eqslR", q.EqslReceived ? 1 : 0);
                cmd.AddParameter("@lotwS", q.LotwSent ? 1 : 0);
                cmd.AddParameter("@lotwR", q.LotwReceived ? 1 : 0);
                cmd.AddParameter("@hqslS", q.HqslSent ? 1 : 0);
                cmd.AddParameter("@hqslSDate", FormatDate(q.HqslSentDate));
                cmd.AddParameter("@hqslR", q.HqslReceived ? 1 : 0);
                cmd.AddParameter("@hqslRDate", FormatDate(q.HqslReceivedDate));
                // Via is stored as a one-character string; Map reads its first character back, or
                // a space when it is empty.
                cmd.AddParameter("@via", q.Qsl.Via.ToString());
                cmd.AddParameter("@sent", q.Qsl.Sent ? 1 : 0);
                cmd.AddParameter("@rcvd", q.Qsl.Received ? 1 : 0);
                cmd.AddParameter("@sentDate", FormatDate(q.Qsl.SentDate));
                cmd.AddParameter("@rcvdDate", FormatDate(q.Qsl.ReceivedDate));
                cmd.AddParameter("@marks", q.Qsl.MarksText);
                cmd.AddParameter("@updated", FormatUtc(DateTime.UtcNow));
                cmd.AddParameter("@id", q.Id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Counts QTH candidates among logged QSOs whose 市区町村 code resolves to a non-empty
    /// area-code name: the first value counts QSOs with an empty QTH, the second those whose
    /// non-empty QTH differs from that name. Mirrors <see cref="FillQthFromAreaCodes"/>.
    /// </summary>
    public (int Empty, int Differing) CountQthFromAreaCodes()
    {
        // The JOIN limits both counts to QSOs whose code has an area_code row with a non-empty
        // name. Emptiness is tested after TRIM, but the difference test compares the untrimmed
        // qth, so " X" and "X" count as differing.
        const string sql =
            "SELECT\n" +
            "  SUM(CASE WHEN TRIM(q.qth) = '' THEN 1 ELSE 0 END),\n" +
            "  SUM(CASE WHEN TRIM(q.qth) <> '' AND q.qth <> a.name THEN 1 ELSE 0 END)\n" +
            "FROM qso q JOIN area_code a ON a.code = q.code\n" +
            "WHERE q.code <> '' AND a.name <> '';";
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(sql);
            using var r = cmd.ExecuteReader();
            // An aggregate without GROUP BY returns one row even when nothing matches, but SUM
            // over no rows is NULL; the IsDBNull checks turn that into 0.
            if (!r.Read()) return (0, 0);
            var empty = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
            var differing = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture);
            return (empty, differing);
        }
    }

    /// <summary>
    /// Sets each logged QSO's QTH from the area-code table by its 市区町村 only (番地ignored), as
    /// HamLog does: takes the whole canonical name (曖昧/政令市 already enriched at import). With
    /// <paramref name="overwrite"/> false only empty QTHs are filled; with true every resolved name
    /// is applied (overwriting). Skips rows already equal to the name. Returns rows changed.
    /// </summary>
    public int FillQthFromAreaCodes(bool overwrite)
    {
        // The correlated subquery copies the area name into qth. The EXISTS clause restricts the
        // update to rows whose area row has a non-empty name different from the current qth, so
        // rows that already match are not touched and not counted.
        const string template =
            "UPDATE qso SET\n" +
            "  qth = (SELECT a.name FROM area_code a WHERE a.code = qso.code),\n" +
            "  updated_utc = @now\n" +
            "WHERE code <> ''\n" +
            "  AND EXISTS (SELECT 1 FROM area_code a WHERE a.code = qso.code AND a.name <> '' AND a.name <> qso.qth)\n" +
            "  {0};";
        // With overwrite false, the template gains a filter for blank QTHs (after trimming); with
        // true, nothing is appended. Only these fixed strings are formatted into the SQL.
        var sql = string.Format(template, overwrite ? string.Empty : "AND TRIM(qth) = ''");
        int changed;
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(sql);
            cmd.AddParameter("@now", FormatUtc(DateTime.UtcNow));
            changed = cmd.ExecuteNonQuery();
        }
        // ExecuteNonQuery returns the rows changed, so the event fires only when some QTH was
        // actually written.
        if (changed > 0) Changed?.Invoke(this, EventArgs.Empty);
        return changed;
    }

    /// <summary>Deletes QSOs by id.</summary>
    public void Delete(IEnumerable<long> ids)
    {
        // All deletes share one transaction, so an error rolls back the whole call. Unknown ids
        // delete nothing, and Changed fires regardless, even for an empty sequence.
        lock (_db.SyncRoot)
        {
            using var tx = _db.BeginTransaction();
            foreach (var id in ids)
            {
                using var cmd = _db.CreateCommand("DELETE FROM qso WHERE id=@id;", tx);
                cmd.AddParameter("@id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static void BindValues(DbCommand cmd, Qso q)
    {
        cmd.AddParameter("@callsign", q.Callsign);
        cmd.AddParameter("@base", q.BaseCallsign);
        cmd.AddParameter("@start", FormatUtc(q.StartUtc));
        cmd.AddParameter("@rs", q.RstSent);
        cmd.AddParameter("@rr", q.RstReceived);
        // The frequency is stored as invariant text (7.074 becomes "7.074") or null when absent;
        // Map parses it back with the same culture.
        cmd.AddParameter("@freq", q.FrequencyMHz?.ToString(CultureInfo.InvariantCulture));
        cmd.AddParameter("@band", q.Band);
        cmd.AddParameter("@mode", q.Mode);
        cmd.AddParameter("@code", q.Code);
        cmd.AddParameter("@grid", q.GridLocator);
        cmd.AddParameter("@via", q.Qsl.Via.ToString());
        cmd.AddParameter("@sent", q.Qsl.Sent ? 1 : 0);
        cmd.AddParameter("@rcvd", q.Qsl.Received ? 1 : 0);
        cmd.AddParameter("@sentDate", FormatDate(q.Qsl.SentDate));
        cmd.AddParameter("@rcvdDate", FormatDate(q.Qsl.ReceivedDate));
        cmd.AddParameter("@marks", q.Qsl.MarksText);
        cmd.AddParameter("@name", q.Name);
        cmd.AddParameter("@pota", q.PotaRef);
        cmd.AddParameter("@sota", q.SotaRef);
        cmd.AddParameter("@wwff", q.WwffRef);
        cmd.AddParameter("@iota", q.Iota);
        cmd.AddParameter("@myPota", q.MyPotaRef);
        cmd.AddParameter("@mySota", q.MySotaRef);
        cmd.AddParameter("@myWwff", q.MyWwffRef);
        cmd.AddParameter("@contest", q.ContestId);
        cmd.AddParameter("@stx", q.SerialSent);
        cmd.AddParameter("@srx", q.SerialReceived);
        cmd.AddParameter("@stxStr", q.ExchangeSent);
        cmd.AddParameter("@srxStr", q.ExchangeReceived);
        cmd.AddParameter("@clublogS", q.ClublogSent ? 1 : 0);
        cmd.AddParameter("@qrzS", q.QrzSent ? 1 : 0);
        cmd.AddParameter("@qth", q.Qth);
        cmd.AddParameter("@rmk1", q.Remarks1);
        cmd.AddParameter("@rmk2", q.Remarks2);
        cmd.AddParameter("@station", q.StationCallsign);
        cmd.AddParameter("@power", q.TxPower);
        cmd.AddParameter("@created", FormatUtc(q.CreatedUtc));
        cmd.AddParameter("@updated", FormatUtc(q.UpdatedUtc));
        cmd.AddParameter("@country", q.Country);
        cmd.AddParameter("@dxcc", q.Dxcc);
        cmd.AddParameter("@dxccPfx", q.DxccPrefix);
        cmd.AddParameter("@cont", q.Continent);
        cmd.AddParameter("@cqz", q.CqZone);
        cmd.AddParameter("@ituz", q.ItuZone);
        cmd.AddParameter("@state", q.State);
        cmd.AddParameter("@wpx", q.WpxPrefix);
        cmd.AddParameter("@eqslS", q.EqslSent ? 1 : 0);
        cmd.AddParameter("@eqslR", q.EqslReceived ? 1 : 0);
        cmd.AddParameter("@lotwS", q.LotwSent ? 1 : 0);
        cmd.AddParameter("@lotwR", q.LotwReceived ? 1 : 0);
        cmd.AddParameter("@hqslS", q.HqslSent ? 1 : 0);
        cmd.AddParameter("@hqslSDate", FormatDate(q.HqslSentDate));
        cmd.AddParameter("@hqslR", q.HqslReceived ? 1 : 0);
        cmd.AddParameter("@hqslRDate", FormatDate(q.HqslReceivedDate));
        cmd.AddParameter("@source", q.Source);
    }

    private const string UpdateSql =
        """
        UPDATE qso SET callsign=@callsign, base_callsign=@base, start_utc=@start, rst_sent=@rs, rst_rcvd=@rr,
            freq_mhz=@freq, band=@band, mode=@mode, code=@code, grid=@grid, qsl_via=@via, qsl_sent=@sent,
            qsl_rcvd=@rcvd, qsl_sent_date=@sentDate, qsl_rcvd_date=@rcvdDate, name=@name, qth=@qth,
            remarks1=@rmk1, remarks2=@rmk2, station_callsign=@station, tx_power=@power,
            created_utc=@created, updated_utc=@updated,
            country=@country, dxcc=@dxcc, dxcc_prefix=@dxccPfx, cont=@cont, cqz=@cqz, ituz=@ituz, state=@state, wpx=@wpx,
            eqsl_sent=@eqslS, eqsl_rcvd=@eqslR, lotw_sent=@lotwS, lotw_rcvd=@lotwR,
            hqsl_sent=@hqslS, hqsl_sent_date=@hqslSDate, hqsl_rcvd=@hqslR, hqsl_rcvd_date=@hqslRDate, source=@source,
            qsl_marks=@marks,
            pota=@pota, sota=@sota, wwff=@wwff, iota=@iota, my_pota=@myPota, my_sota=@mySota, my_wwff=@myWwff, contest_id=@contest, stx=@stx, srx=@srx, stx_string=@stxStr, srx_string=@srxStr, clublog_sent=@clublogS, qrz_sent=@qrzS
        WHERE id=@id;
        """;

    /// <summary>Returns a QSO by record number (id), or null.</summary>
    public Qso? GetById(long id)
    {
        // Returns null when no row has this id.
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(
                $"SELECT {Columns} FROM qso WHERE id=@id;");
            cmd.AddParameter("@id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? Map(r) : null;
        }
    }

    /// <summary>Runs a query with the given filter and returns matching QSOs.</summary>
    public List<Qso> Query(QsoFilter filter)
    {
        // The command is created with empty text first, so AppendWhere can add parameters while
        // the SQL is still being built; CommandText is assigned only once the statement is
        // complete.
        var sql = new StringBuilder(
            "SELECT " + Columns + " FROM qso");
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(string.Empty);
            AppendWhere(sql, cmd, filter);
            // id breaks ties between equal start times, so the order is stable across calls and
            // matches the ordering used by FindByRecordNumber.
            sql.Append(filter.Descending ? " ORDER BY start_utc DESC, id DESC" : " ORDER BY start_utc ASC, id ASC");
            // A limit is added only when it has a value greater than 0. It is an int formatted
            // with the invariant culture, so only digits are appended.
            if (filter.Limit is > 0) sql.Append(" LIMIT " + filter.Limit.Value.ToString(CultureInfo.InvariantCulture));
            cmd.CommandText = sql.Append(';').ToString();
            var list = new List<Qso>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Map(r));
            return list;
        }
    }

    /// <summary>Returns the number of QSOs matching the filter (no row loading).</summary>
    public int Count(QsoFilter? filter = null)
    {
        // A null filter adds no WHERE clause and counts every row.
        var sql = new StringBuilder("SELECT COUNT(*) FROM qso");
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(string.Empty);
            if (filter != null) AppendWhere(sql, cmd, filter);
            cmd.CommandText = sql.Append(';').ToString();
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Returns the per-station QSO history for a base callsign, newest first.</summary>
    public List<Qso> FindHistory(string callsign, int limit = 100)
    {
        var baseCall = CallsignHelper.GetBaseCallsign(callsign);
        // An empty base callsign returns an empty list without running a query.
        if (baseCall.Length == 0) return new List<Qso>();
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(
                $"SELECT {Columns} FROM qso WHERE base_callsign=@b ORDER BY start_utc DESC LIMIT @n;");
            cmd.AddParameter("@b", baseCall);
            // The limit is bound as a parameter; in SQLite, a negative LIMIT means no upper bound.
            cmd.AddParameter("@n", limit);
            var list = new List<Qso>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Map(r));
            return list;
        }
    }

    /// <summary>Tells whether a QSO with the same base callsign, band and mode exists (duplicate check).</summary>
    public bool IsDuplicate(string callsign, string band, string mode, long excludeId = 0)
    {
        // Mode is compared upper-cased, and a null mode becomes an empty string, while band is
        // compared exactly as given. The default excludeId of 0 matches no saved row, so nothing
        // is excluded unless a real id is passed.
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(
                "SELECT COUNT(*) FROM qso WHERE base_callsign=@b AND band=@band AND mode=@mode AND id<>@id;");
            cmd.AddParameter("@b", CallsignHelper.GetBaseCallsign(callsign));
            cmd.AddParameter("@band", band);
            cmd.AddParameter("@mode", mode?.ToUpperInvariant() ?? string.Empty);
            cmd.AddParameter("@id", excludeId);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
    }

    /// <summary>
    /// Tells whether a QSO with the same base callsign, contest ID, band and mode already exists,
    /// but only when its <b>contest period</b> (the UTC date/time, i.e. <see cref="Qso.StartUtc"/>)
    /// falls within the same day range (<paramref name="fromUtc"/>–<paramref name="toUtc"/>).
    ///
    /// Contest IDs may be reused across different years (e.g. "CQ WW DX CONTEST" appears every year).
    /// A null <paramref name="fromUtc"/> or <paramref name="toUtc"/> leaves that side of the range open;
    /// an empty <paramref name="mode"/> matches any mode.
    /// </summary>
    public bool IsContestDuplicate(string callsign, string contestId, string band, string mode,
        DateTime? fromUtc, DateTime? toUtc, long excludeId = 0)
    {
        lock (_db.SyncRoot)
        {
            var sql = new StringBuilder(
                "SELECT COUNT(*) FROM qso WHERE base_callsign=@b AND contest_id=@c AND band=@band AND id<>@id");
            using var cmd = _db.CreateCommand(string.Empty);
            cmd.AddParameter("@b", CallsignHelper.GetBaseCallsign(callsign));
            // Contest IDs are compared trimmed and upper-cased, so " cq ww " and "CQ WW" match
            // each other.
            cmd.AddParameter("@c", contestId.Trim().ToUpperInvariant());
            cmd.AddParameter("@band", band);
            cmd.AddParameter("@id", excludeId);
            // A null or empty mode adds no mode condition, so any mode counts.
            if (!string.IsNullOrEmpty(mode))
            {
                sql.Append(" AND mode=@mode");
                cmd.AddParameter("@mode", mode.ToUpperInvariant());
            }
            if (fromUtc.HasValue)
            {
                sql.Append(" AND start_utc>=@from");
                cmd.AddParameter("@from", FormatUtc(fromUtc.Value));
            }
            if (toUtc.HasValue)
            {
                // The lower bound is inclusive, while the upper bound is the value
                // ContestHelper.EndExclusive returns for toUtc, compared with a strict less-than.
                sql.Append(" AND start_utc<@to");
                cmd.AddParameter("@to", FormatUtc(ContestHelper.EndExclusive(toUtc.Value)));
            }
            cmd.CommandText = sql.Append(';').ToString();
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
    }

    /// <summary>Returns all QSOs that belong to the given contest ID, oldest first.</summary>
    public List<Qso> FindByContest(string contestId, DateTime? fromUtc = null, DateTime? toUtc = null)
    {
        lock (_db.SyncRoot)
        {
            var sql = new StringBuilder(
                $"SELECT {Columns} FROM qso WHERE contest_id=@c");
            using var cmd = _db.CreateCommand(string.Empty);
            // Same normalization and optional time range as IsContestDuplicate, but no band or
            // mode filter.
            cmd.AddParameter("@c", contestId.Trim().ToUpperInvariant());
            if (fromUtc.HasValue)
            {
                sql.Append(" AND start_utc>=@from");
                cmd.AddParameter("@from", FormatUtc(fromUtc.Value));
            }
            if (toUtc.HasValue)
            {
                sql.Append(" AND start_utc<@to");
                cmd.AddParameter("@to", FormatUtc(ContestHelper.EndExclusive(toUtc.Value)));
            }
            cmd.CommandText = sql.Append(" ORDER BY start_utc;").ToString();
            var list = new List<Qso>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Map(r));
            return list;
        }
    }

    /// <summary>Returns the 1-based record (row position) QSO — if it exists.</summary>
    public Qso? FindByRecordNumber(int number)
    {
        // Record numbers are 1-based positions in (start_utc, id) order: number 1 gives OFFSET 0,
        // the oldest row, and values below 1 return null without a query.
        if (number < 1) return null;
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(
                $"SELECT {Columns} FROM qso ORDER BY start_utc, id LIMIT 1 OFFSET @n;");
            cmd.AddParameter("@n", number - 1);
            using var r = cmd.ExecuteReader();
            return r.Read() ? Map(r) : null;
        }
    }

    /// <summary>1-based record (log position) of a given QSO in Start order, or 0 if not found.</summary>
    public int RecordNumberOf(Qso q)
    {
        lock (_db.SyncRoot)
        {
            // Counts the rows at or before q in (start_utc, id) order, the inverse of
            // FindByRecordNumber. With three rows at the same time and ids 4, 7 and 9, and none
            // earlier, id 7 gets 2. The count is computed from q's StartUtc and Id alone.
            using var cmd = _db.CreateCommand(
                "SELECT COUNT(*) FROM qso WHERE start_utc<@t OR (start_utc=@t AND id<=@id);");
            cmd.AddParameter("@t", FormatUtc(q.StartUtc));
            cmd.AddParameter("@id", q.Id);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Counts QSOs and distinct base callsigns logged at/after <paramref name="fromUtc"/>.</summary>
    public (int Qsos, int Stations) CountSince(DateTime fromUtc)
    {
        lock (_db.SyncRoot)
        {
            // Both counts come from one pass with an inclusive lower bound. COUNT(DISTINCT) skips
            // NULL base callsigns.
            using var cmd = _db.CreateCommand("SELECT COUNT(*), COUNT(DISTINCT base_callsign) FROM qso WHERE start_utc>=@t;");
            cmd.AddParameter("@t", FormatUtc(fromUtc));
            using var r = cmd.ExecuteReader();
            return r.Read() ? (Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture)) : (0, 0);
        }
    }

    /// <summary>QSOs not yet uploaded for <paramref name="service"/>, oldest first.</summary>
    public List<Qso> FindUnsent(OnlineService service, DateTime? fromUtc = null)
    {
        // A flag value of 0 means not yet uploaded. The column name comes only from these fixed
        // literals before it is interpolated into SQL.
        var col = service switch
        {
            OnlineService.Eqsl => "eqsl_sent",
            OnlineService.Lotw => "lotw_sent",
            OnlineService.Clublog => "clublog_sent",
            OnlineService.Qrz => "qrz_sent",
            _ => throw new ArgumentOutOfRangeException(nameof(service))
        };
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand(string.Empty);
            var sql = $"SELECT {Columns} FROM qso WHERE {col}=0";
            // Only the optional lower bound is parameterized, and it is inclusive.
            if (fromUtc.HasValue) { sql += " AND start_utc>=@from"; cmd.AddParameter("@from", FormatUtc(fromUtc.Value)); }
            cmd.CommandText = sql + " ORDER BY start_utc, id;";
            var list = new List<Qso>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Map(r));
            return list;
        }
    }

    /// <summary>Distinct non-empty contest IDs present in the log, alphabetical.</summary>
    public List<string> GetContestIds()
    {
        lock (_db.SyncRoot)
        {
            // The <> '' test also excludes NULLs, because a comparison with NULL is never true, so
            // GetString never sees a NULL.
            using var cmd = _db.CreateCommand("SELECT DISTINCT contest_id FROM qso WHERE contest_id<>'' ORDER BY contest_id;");
            var ids = new List<string>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetString(0));
            return ids;
        }
    }

    /// <summary>Distinct non-empty modes present in the log, alphabetical.</summary>
    public List<string> GetDistinctModes()
    {
        lock (_db.SyncRoot)
        {
            using var cmd = _db.CreateCommand("SELECT DISTINCT mode FROM qso WHERE mode<>'' ORDER BY mode;");
            var modes = new List<string>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) modes.Add(r.GetString(0));
            return modes;
        }
    }

    /// <summary>QSO counts per band and mode combination.</summary>
    public List<(string Band, string Mode, int Count)> GetBandModeCounts()
    {
        lock (_db.SyncRoot)
        {
            // Groups are returned unordered. GetStringOrEmpty maps a NULL band or mode group to an
            // empty string.
            using var cmd = _db.CreateCommand("SELECT band, mode, COUNT(*) FROM qso GROUP BY band, mode;");
            var list = new List<(string Band, string Mode, int Count)>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add((r.GetStringOrEmpty(0), r.GetStringOrEmpty(1), r.GetInt32(2)));
            return list;
        }
    }

    /// <summary>Per-code QSO totals and QSL-received counts, ordered by code.</summary>
    public List<(string Code, int Total, int Received)> GetCodeSummary()
    {
        lock (_db.SyncRoot)
        {
            // Received counts rows whose qsl_rcvd is non-zero. The IsDBNull check is kept as a
            // guard on the SUM column.
            using var cmd = _db.CreateCommand(
                """
                SELECT code, COUNT(*), SUM(CASE WHEN qsl_rcvd<>0 THEN 1 ELSE 0 END)
                FROM qso WHERE code<>'' GROUP BY code ORDER BY code;
                """);
            var list = new List<(string Code, int Total, int Received)>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add((r.GetString(0), r.GetInt32(1), r.IsDBNull(2) ? 0 : r.GetInt32(2)));
            return list;
        }
    }

    /// <summary>Number of distinct base callsigns in the log.</summary>
    public int CountDistinctStations()
    {
        lock (_db.SyncRoot)
        {
            // COUNT(DISTINCT) ignores NULL base callsigns.
            using var cmd = _db.CreateCommand("SELECT COUNT(DISTINCT base_callsign) FROM qso;");
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Appends the SQL WHERE clause built from the filter (parameter CommandText is empty).</summary>
    private static void AppendWhere(StringBuilder sql, DbCommand cmd, QsoFilter f)
    {
        // Each active filter adds one condition, and its parameters go onto cmd in the same step;
        // the conditions are joined with AND. A filter with nothing set appends no WHERE at all.
        var where = new List<string>();

        if (!string.IsNullOrWhiteSpace(f.Callsign))
        {
            var c = f.Callsign.Trim().ToUpperInvariant();
            // Wildcard form: literal % and _ are escaped first, then * becomes % and ? becomes _,
            // so "JA1*" becomes "JA1%". Reversing the order would escape the wildcards just
            // created.
            if (c.Contains('*') || c.Contains('?'))
            {
                where.Add("callsign LIKE @call ESCAPE '\\'");
                cmd.AddParameter("@call", EscapeLike(c).Replace('*', '%').Replace('?', '_'));
            }
            else
            {
                // Match the call sign as typed (prefix) OR its portable/base form — so a portable
                // entry matches both the literal entry and its base call.
                where.Add("(callsign LIKE @call ESCAPE '\\' OR base_callsign=@callBase)");
                // Without wildcards, the typed text is a prefix, so "JA1ABC" also matches
                // "JA1ABC/P". The base form is matched exactly through base_callsign.
                cmd.AddParameter("@call", EscapeLike(c) + "%");
                cmd.AddParameter("@callBase", CallsignHelper.GetBaseCallsign(c));
            }
        }

        if (!string.IsNullOrWhiteSpace(f.Text))
        {
            where.Add("(name LIKE @text ESCAPE '\\' OR qth LIKE @text ESCAPE '\\' OR remarks1 LIKE @text ESCAPE '\\' OR remarks2 LIKE @text ESCAPE '\\' OR code LIKE @text ESCAPE '\\' OR grid LIKE @text ESCAPE '\\')");
            // Free text is a trimmed, escaped substring match tried against six text columns.
            cmd.AddParameter("@text", "%" + EscapeLike(f.Text.Trim()) + "%");
        }

        if (f.FromUtc.HasValue)
        {
            where.Add("start_utc >= @from");
            // The lower bound is inclusive.
            cmd.AddParameter("@from", FormatUtc(f.FromUtc.Value));
        }
        // ToUtc is an EXCLUSIVE upper bound so day-precision "to" is inclusive of whole days.
        if (f.ToUtc.HasValue)
        {
            where.Add("start_utc < @to");
            cmd.AddParameter("@to", FormatUtc(f.ToUtc.Value));
        }
        if (!string.IsNullOrWhiteSpace(f.Band))
        {
            where.Add("band=@band");
            cmd.AddParameter("@band", f.Band);
        }
        if (!string.IsNullOrWhiteSpace(f.Mode))
        {
            where.Add("mode=@mode");
            // Mode is matched upper-cased, like the other mode comparisons in this class.
            cmd.AddParameter("@mode", f.Mode.ToUpperInvariant());
        }
        if (!string.IsNullOrWhiteSpace(f.Code))
        {
            where.Add("code LIKE @code ESCAPE '\\'");
            // The code filter is a trimmed prefix match, so "10" matches "1001" and "10A".
            cmd.AddParameter("@code", EscapeLike(f.Code.Trim()) + "%");
        }
        if (f.QslVia is { } via)
        {
            where.Add("qsl_via=@via");
            // The QSL via character is compared as a one-character string, as BindValues stores
            // it.
            cmd.AddParameter("@via", via.ToString());
        }

        if (!string.IsNullOrWhiteSpace(f.DxccPrefix))
        {
            where.Add("dxcc_prefix=@dxccPfx");
            cmd.AddParameter("@dxccPfx", f.DxccPrefix.Trim().ToUpperInvariant());
        }
        if (!string.IsNullOrWhiteSpace(f.Source))
        {
            where.Add("source=@source");
            // Source is compared exactly as given, with no trimming or case change.
            cmd.AddParameter("@source", f.Source);
        }

        // HQSL status: send = sent, confirmed = received.
        switch (f.Hqsl)
        {
            // Enum values without a case here add no condition; the same holds for the QSL switch
            // below.
            case HqslFilter.NotSent: where.Add("hqsl_sent=0"); break;
            case HqslFilter.Sent: where.Add("hqsl_sent<>0"); break;
            case HqslFilter.Received: where.Add("hqsl_rcvd<>0"); break;
            case HqslFilter.NotReceived: where.Add("hqsl_rcvd=0"); break;
        }

        switch (f.Qsl)
        {
            // NotSent also excludes rows whose qsl_via is 'N'.
            case QslFilter.NotSent:
                where.Add("qsl_sent=0 AND qsl_via<>'N'");
                break;
            case QslFilter.SentNotReceived:
                where.Add("qsl_sent<>0 AND qsl_rcvd=0");
                break;
            case QslFilter.Received:
                where.Add("qsl_rcvd<>0");
                break;
            case QslFilter.NotReceived:
                where.Add("qsl_rcvd=0");
                break;
        }

        if (where.Count > 0)
            sql.Append(" WHERE ").Append(string.Join(" AND ", where));
    }

    /// <summary>
    /// Backslashes are doubled first so the escapes added for % and _ are not themselves doubled:
    /// "50%_x" becomes "50\%\_x". The result pairs with ESCAPE '\' in the queries above.
    /// </summary>
    internal static string EscapeLike(string s) =>
        s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Builds a Qso from a row selected with Columns, reading each field by ordinal. NULL text
    /// becomes an empty string through GetStringOrEmpty, and NULL integers become 0 through GetInt.
    /// </summary>
    private static Qso Map(DbDataReader r)
    {
        // Via is read before the initializer because QslInfo takes a single character: the first
        // character, or a space when the column is empty.
        var viaText = r.GetStringOrEmpty(11);
        var q = new Qso
        {
            Id = r.GetInt64(0),
            Callsign = r.GetStringOrEmpty(1),
            StartUtc = ParseUtc(r.GetStringOrEmpty(3)),
            RstSent = r.GetStringOrEmpty(4),
            RstReceived = r.GetStringOrEmpty(5),
            Band = r.GetStringOrEmpty(7),
            Mode = r.GetStringOrEmpty(8),
            Code = r.GetStringOrEmpty(9),
            GridLocator = r.GetStringOrEmpty(10),
            Qsl = new QslInfo(
                viaText.Length > 0 ? viaText[0] : ' ',
                !r.IsDBNull(12) && r.GetInt64(12) != 0,
                !r.IsDBNull(13) && r.GetInt64(13) != 0,
                ParseDate(r.GetStringOrNull(14)),
                ParseDate(r.GetStringOrNull(15))).WithMarksText(/* index 41 */ r.GetStringOrNull(41)),
            Name = r.GetStringOrEmpty(16),
            Qth = r.GetStringOrEmpty(17),
            Remarks1 = r.GetStringOrEmpty(18),
            Remarks2 = r.GetStringOrEmpty(19),
            StationCallsign = r.GetStringOrEmpty(20),
            TxPower = r.GetStringOrEmpty(21),
            CreatedUtc = ParseUtc(r.GetStringOrEmpty(22)),
            UpdatedUtc = ParseUtc(r.GetStringOrEmpty(23)),
            Country = r.GetStringOrEmpty(24),
            Dxcc = GetInt(r, 25),
            DxccPrefix = r.GetStringOrEmpty(26),
            Continent = r.GetStringOrEmpty(27),
            CqZone = GetInt(r, 28),
            ItuZone = GetInt(r, 29),
            State = r.GetStringOrEmpty(30),
            WpxPrefix = r.GetStringOrEmpty(31),
            EqslSent = GetInt(r, 32) != 0,
            EqslReceived = GetInt(r, 33) != 0,
            LotwSent = GetInt(r, 34) != 0,
            LotwReceived = GetInt(r, 35) != 0,
            HqslSent = GetInt(r, 36) != 0,
            HqslSentDate = ParseDate(r.GetStringOrNull(37)),
            HqslReceived = GetInt(r, 38) != 0,
            HqslReceivedDate = ParseDate(r.GetStringOrNull(39)),
            Source = r.GetStringOrEmpty(40),
            // 41 = qsl_marks (read above).
            PotaRef = r.GetStringOrEmpty(42),
            SotaRef = r.GetStringOrEmpty(43),
            WwffRef = r.GetStringOrEmpty(44),
            Iota = r.GetStringOrEmpty(45),
            MyPotaRef = r.GetStringOrEmpty(46),
            MySotaRef = r.GetStringOrEmpty(47),
            MyWwffRef = r.GetStringOrEmpty(48),
            ContestId = r.GetStringOrEmpty(49),
            SerialSent = r.GetStringOrEmpty(50),
            SerialReceived = r.GetStringOrEmpty(51),
            ExchangeSent = r.GetStringOrEmpty(52),
            ExchangeReceived = r.GetStringOrEmpty(53),
            ClublogSent = GetInt(r, 54) != 0,
            QrzSent = GetInt(r, 55) != 0,
        };
        // NULL or unparsable frequency text leaves FrequencyMHz unset. Parsing uses the invariant
        // culture to match BindValues.
        var freqText = r.GetStringOrNull(6);
        if (freqText != null && decimal.TryParse(freqText, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
        {
            // The stored band is captured before the frequency is assigned. A stored "40m"
            // survives setting 7.074; with an empty stored band, whatever the FrequencyMHz setter
            // left in Band is kept.
            var band = q.Band;
            q.FrequencyMHz = f;
            // Setting the frequency derives a band; keep the stored band when one was logged.
            if (band.Length > 0) q.Band = band;
        }
        return q;
    }

    /// <summary>
    /// NULL becomes 0, and the stored 64-bit value is narrowed to int.
    /// </summary>
    private static int GetInt(DbDataReader r, int ordinal) => r.IsDBNull(ordinal) ? 0 : (int)r.GetInt64(ordinal);

    /// <summary>
    /// SpecifyKind relabels the value without converting it, so a Local or Unspecified time's clock
    /// value is stored as if it were UTC. The fixed-width pattern makes text order equal time order
    /// for SQL comparisons.
    /// </summary>
    internal static string FormatUtc(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc)
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text that cannot be parsed yields default(DateTime), which InsertCore treats as an unset
    /// CreatedUtc.
    /// </summary>
    internal static DateTime ParseUtc(string s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : default;

    /// <summary>
    /// A missing date binds null instead of an empty string.
    /// </summary>
    private static string? FormatDate(DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only exact yyyy-MM-dd text parses; anything else, including null, gives null.
    /// </summary>
    private static DateTime? ParseDate(string? s) =>
        s != null && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
}
