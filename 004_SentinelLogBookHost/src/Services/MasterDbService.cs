/*
 * Keeps a per-account SQLite mirror that merges the QSOs of every logbook the user owns into one
 * table. Single-record upserts and deletes are copied into it, and these calls return quietly
 * during a system restore or on any error. RebuildAsync deletes the file and its sidecars, reseeds
 * it, and replays each owned log's export through the same hot-path upsert, tagging every row with
 * its source log id. GetStatsAsync first rebuilds automatically when the mirror is empty but some
 * source log holds QSOs, then aggregates with Dapper queries on the context's open connection.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Data.Seed;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// master.db: the per-account mirror (<c>RuntimePaths.UserMasterDbPath</c>) that holds every
/// logbook of the user ADIF-converted into one QSO table. Built from the amateur's own
/// logs.
/// </summary>
public sealed class MasterDbService
{
    private readonly AccountService _accounts;
    private readonly SystemRestoreGate _restoreGate;

    public MasterDbService(AccountService accounts, SystemRestoreGate restore)
    {
        _accounts = accounts;
        _restoreGate = restore;
    }

    public async Task MirrorUpsertAsync(Guid userId, Guid sourceLogId,
        IReadOnlyDictionary<string, string> fields, string source, CancellationToken ct)
    {
        try
        {
            // Nothing is written while a restore runs, so the mirror can lag behind; RebuildAsync
            // brings it back in line.
            if (_restoreGate.IsSystemRestoring) return;
            var master = RuntimePaths.UserMasterDbPath(userId);
            // The first write for a user creates the directory and seeded file, so the
            // organization and logbook lookups below have rows to find.
            if (!File.Exists(master))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(master)!);
                await DatabaseSeeder.EnsureFileAsync(master, ct);
            }
            await using var db = LogbookContextFactory.OpenSqlite(master);
            // Opening explicitly keeps the connection open for QsoHotPath, which works on the raw
            // DbConnection rather than through EF.
            await db.Database.OpenConnectionAsync(ct);
            var org = await OrganizationQuery.RequireAsync(db.Organizations.AsNoTracking(), ct);
            // Every mirrored record goes into the first logbook of the single organization that
            // RequireAsync returns.
            var logbook = await db.Logbooks.AsNoTracking()
                .FirstOrDefaultAsync(l => l.OrganizationId == org.Id, ct)
                ?? throw new InvalidOperationException("master.db has no logbook");
            var hot = new QsoHotPath(db.Database.GetDbConnection(), "sqlite");
            // sourceLogId stamps the row with its origin log; GetStatsAsync groups on it for the
            // per-log breakdown.
            await hot.UpsertAsync(org.Id, logbook.Id, fields, source, ct, confirmationsOnly: false, sourceLogId: sourceLogId);
        }
        catch
        {
            // Best-effort mirror: master can be rebuilt on demand.
        }
    }

    public async Task MirrorDeleteAsync(Guid userId,
        IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        try
        {
            if (_restoreGate.IsSystemRestoring) return;
            var path = RuntimePaths.UserMasterDbPath(userId);
            // A mirror that was never created has nothing to delete.
            if (!File.Exists(path)) return;
            await using var db = LogbookContextFactory.OpenSqlite(path);
            await db.Database.OpenConnectionAsync(ct);
            var org = await OrganizationQuery.RequireAsync(db.Organizations.AsNoTracking(), ct);
            var hot = new QsoHotPath(db.Database.GetDbConnection(), "sqlite");
            // The row is found from the record's field values rather than an id, because master
            // rows have ids of their own; with no match nothing is deleted.
            var match = await hot.FindMatchAsync(org.Id, fields, ct);
            if (match is not null)
                await hot.DeleteAsync(org.Id, match.Value, ct);
        }
        catch { }
    }

    /// <summary>Drops and rebuilds master.db from scratch off every account log.</summary>
    public async Task<int> RebuildAsync(Guid userId, CancellationToken ct)
    {
        var master = RuntimePaths.UserMasterDbPath(userId);
        // Clearing pooled connections releases file handles so the deletes can succeed; an
        // IOException on any file is ignored and seeding goes ahead.
        SqliteConnection.ClearAllPools();
        // The -wal and -shm companions are removed as well, so the freshly seeded file starts
        // without leftover journal files.
        foreach (var file in new[] { master, master + "-wal", master + "-shm" })
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch (IOException) { }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(master)!);
        await DatabaseSeeder.EnsureFileAsync(master, ct);
        // The explicit using block keeps this context's lifetime to the rebuild loop and return
        // value.
        await using (var db = LogbookContextFactory.OpenSqlite(master))
        {
            await db.Database.OpenConnectionAsync(ct);
            var org = await OrganizationQuery.RequireAsync(db.Organizations.AsNoTracking(), ct);
            var logbook = await db.Logbooks.AsNoTracking()
                .FirstOrDefaultAsync(l => l.OrganizationId == org.Id, ct)
                ?? throw new InvalidOperationException("master.db has no logbook");
            var hot = new QsoHotPath(db.Database.GetDbConnection(), "sqlite");
            // Counts snapshots replayed, not distinct rows; a QSO present in two logs adds 2 even
            // if the upsert merges them.
            var upserted = 0;
            foreach (var log in await _accounts.ListOwnedLogsAsync(userId, ct))
            {
                // Missing files and logs without a sole organization (FindSoloAsync returning
                // null) are skipped instead of failing the rebuild.
                if (!File.Exists(log.Path)) continue;
                await using var src = LogbookContextFactory.OpenSqlite(log.Path);
                await src.Database.OpenConnectionAsync(ct);
                var srcOrg = await OrganizationQuery.FindSoloAsync(src.Organizations.AsNoTracking(), ct);
                if (srcOrg is null) continue;
                var snaps = await new QsoHotPath(src.Database.GetDbConnection(), "sqlite")
                    .LoadExportAsync(srcOrg.Id, null, ct);
                foreach (var s in snaps)
                {
                    // Each snapshot is turned back into ADIF fields so it takes the same upsert
                    // path as live mirroring, with a distinct source label.
                    await hot.UpsertAsync(org.Id, logbook.Id, AdifLedger.ToFields(s), "master-rebuild", ct,
                        confirmationsOnly: false, sourceLogId: log.Id);
                    upserted++;
                }
            }
            // Unlike the mirror methods, a rebuild has no catch, so failures reach the caller.
            return upserted;
        }
    }

    /// <summary>
    /// Dapper mapping targets; property names match the column aliases in the queries below.
    /// </summary>
    private sealed class RangeRow
    {
        public DateTimeOffset? First { get; set; }
        public DateTimeOffset? Last { get; set; }
    }
    private sealed class BandModeCount { public string? Key { get; set; } public int Count { get; set; } }
    private sealed class SourceLogCount { public Guid? SourceLogId { get; set; } public int Count { get; set; } }

    public async Task<MasterStats> GetStatsAsync(Guid userId, CancellationToken ct)
    {
        // May run a full rebuild first, so the first stats call on an empty mirror can take as
        // long as a rebuild.
        await EnsureAutoRebuiltIfEmptyAsync(userId, ct);
        var master = RuntimePaths.UserMasterDbPath(userId);
        if (!File.Exists(master))
            return new MasterStats(false, 0, 0, null, null, [], new Dictionary<string, int>(), new Dictionary<string, int>());
        await using var db = LogbookContextFactory.OpenSqlite(master);
        await db.Database.OpenConnectionAsync(ct);
        var conn = db.Database.GetDbConnection();
        var org = await OrganizationQuery.RequireAsync(db.Organizations.AsNoTracking(), ct);
        var hot = new QsoHotPath(conn, "sqlite");
        var total = await hot.CountAsync(org.Id, ct);
        // The organization id is bound as the Guid's byte array, matching the form the
        // OrganizationId comparisons in these queries expect.
        var orgBytes = org.Id.ToByteArray();
        // Distinct DXCC values come back as rows and are counted in memory; QSOs with no Dxcc are
        // excluded.
        var distinctDxcc = (await conn.QueryAsync<int>(new CommandDefinition(
            "SELECT DISTINCT r.Dxcc FROM qso_remote r INNER JOIN qsos q ON q.Id = r.QsoId WHERE q.OrganizationId=@Org AND r.Dxcc IS NOT NULL",
            new { Org = orgBytes }, cancellationToken: ct))).Count();
        // On an empty table MIN/MAX return one row of nulls, so First and Last come out null.
        var range = await conn.QueryFirstOrDefaultAsync<RangeRow>(new CommandDefinition(
            "SELECT MIN(StartUtc) as First, MAX(StartUtc) as Last FROM qsos WHERE OrganizationId=@Org",
            new { Org = orgBytes }, cancellationToken: ct));
        var byBand = (await conn.QueryAsync<BandModeCount>(new CommandDefinition(
                "SELECT Band as Key, COUNT(*) as Count FROM qsos WHERE OrganizationId=@Org GROUP BY Band",
                new { Org = orgBytes }, cancellationToken: ct)))
            .ToDictionary(r => r.Key ?? "", r => r.Count);
        var byMode = (await conn.QueryAsync<BandModeCount>(new CommandDefinition(
                "SELECT Mode as Key, COUNT(*) as Count FROM qsos WHERE OrganizationId=@Org GROUP BY Mode",
                new { Org = orgBytes }, cancellationToken: ct)))
            .ToDictionary(r => r.Key ?? "", r => r.Count);
        var bySource = await conn.QueryAsync<SourceLogCount>(new CommandDefinition(
            "SELECT SourceLogId, COUNT(*) as Count FROM qsos WHERE OrganizationId=@Org GROUP BY SourceLogId",
            new { Org = orgBytes }, cancellationToken: ct));
        var logs = await _accounts.ListOwnedLogsAsync(userId, ct);
        var namesById = logs.ToDictionary(l => l.Id, l => l.Name);
        // Rows without a SourceLogId are dropped; ids of logs the account no longer owns get a
        // fixed placeholder name instead of failing the lookup.
        var breakdowns = bySource
            .Where(r => r.SourceLogId is not null)
            .Select(r => new MasterLogBreakdown(r.SourceLogId!.Value,
                namesById.TryGetValue(r.SourceLogId!.Value, out var n) ? n : "(borrado)", r.Count))
            .ToArray();
        return new MasterStats(true, total, distinctDxcc, range?.First, range?.Last, breakdowns, byBand, byMode);
    }

    private async Task EnsureAutoRebuiltIfEmptyAsync(Guid userId, CancellationToken ct)
    {
        try
        {
            if (_restoreGate.IsSystemRestoring) return;
            var master = RuntimePaths.UserMasterDbPath(userId);
            if (!File.Exists(master)) return;
            // This context is disposed before RebuildAsync runs, because the rebuild deletes the
            // very file it has open.
            await using (var mdb = LogbookContextFactory.OpenSqlite(master))
            {
                await mdb.Database.OpenConnectionAsync(ct);
                var org = await OrganizationQuery.FindSoloAsync(mdb.Organizations.AsNoTracking(), ct);
                if (org is null) return;
                var count = await new QsoHotPath(mdb.Database.GetDbConnection(), "sqlite").CountAsync(org.Id, ct);
                // Only an existing mirror with a sole organization and zero QSOs goes on to the
                // source check.
                if (count > 0) return;
            }
            var logs = await _accounts.ListOwnedLogsAsync(userId, ct);
            var hasAnyData = false;
            foreach (var log in logs)
            {
                if (!File.Exists(log.Path)) continue;
                await using var src = LogbookContextFactory.OpenSqlite(log.Path);
                await src.Database.OpenConnectionAsync(ct);
                // Scanning stops at the first log holding any QSO; with logs A (empty) and B (3
                // QSOs), B sets the flag and a rebuild follows.
                if (await src.Qsos.AsNoTracking().AnyAsync(ct)) { hasAnyData = true; break; }
            }
            // If every owned log is empty, the mirror is left as it is rather than rebuilt to the
            // same empty result.
            if (!hasAnyData) return;
            await RebuildAsync(userId, ct);
        }
        catch { /* best-effort */ }
    }
}
