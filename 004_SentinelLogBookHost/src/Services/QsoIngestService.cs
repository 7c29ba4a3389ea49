/*
 * Stores, queries, edits and deletes QSO rows for an organization's logbook. All row work goes
 * through a QsoHotPath built over the context's open database connection. Single upserts and ADIF
 * imports first pass through PrepareAsync, which fills in the station callsign, optional callbook
 * data and DXCC before anything is written. Writes then fan out to mirrors: a primary SQLite
 * logbook (inline or through a queued background job), a master aggregate keyed by the current
 * operator, and Club Log realtime upload. Deletes keep the removed row as ADIF in the undo buffer
 * so it can be re-imported, and two enrichment passes patch and seal rows with callbook and DXCC
 * data.
 */
using System.Runtime.CompilerServices;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Built around one LogbookDbContext. Only the first four collaborators are required; every other
/// one may be null, and each mirror or side step that needs it checks for null and is skipped when
/// it is absent.
/// </summary>
public sealed class QsoIngestService
{
    /// <summary>
    /// Its connection is shared by every QsoHotPath this service creates; OpenAsync opens it once
    /// and reuses it afterwards.
    /// </summary>
    private readonly LogbookDbContext db;
    private readonly SettingsStore settings;
    private readonly UndoBuffer undo;
    private readonly CallbookLookup lookup;
    /// <summary>
    /// Resolves the current and primary logbook paths. Without it, nothing is ever mirrored to
    /// primary.
    /// </summary>
    private readonly LogSyncTarget? logSync;
    private readonly IHttpContextAccessor? http;
    private readonly StationDesk? desk;
    private readonly MasterDbService? master;
    private readonly UserSecretsService? secrets;
    /// <summary>
    /// When both this and logSync are present, bulk imports can hand the primary mirror to a
    /// background job instead of running it inline.
    /// </summary>
    private readonly PrimaryMirrorQueue? jobs;
    /// <summary>
    /// Supplies the chunk size for imports and the idle wait between chunks.
    /// </summary>
    private readonly StationLoadBalancer? load;
    private readonly AccountDbContext? accounts;
    private readonly ClubLogLiveSync? clubLogLive;
    /// <summary>
    /// Awaited before each import chunk, so any throttling happens between transactions, never
    /// inside one.
    /// </summary>
    private readonly UserSendGate? sends;

    // In-tab Operator sessions have no AsyncLocal, so master/settings mirrors would use
    // BackgroundOperator (empty) and skip entirely. Resolve per-tab HTTP session first, then fall back.
    private OperatorSession? Operator() =>
        (http?.HttpContext is { } ctx ? AccountAuth.Current(ctx) : null)
        ?? BackgroundOperator.Value
        ?? desk?.Current;

    /// <summary>
    /// Does nothing when there is no master service or no operator can be resolved; otherwise it
    /// upserts under that operator's user and log ids.
    /// </summary>
    private async Task MirrorToMasterAsync(IReadOnlyDictionary<string, string> fields, string source, CancellationToken ct)
    {
        if (master == null) return;
        var s = Operator();
        if (s == null) return;
        await master.MirrorUpsertAsync(s.UserId, s.LogId, fields, source, ct);
    }

    /// <summary>
    /// Unlike the upsert mirror, the delete is keyed by user id only, without the log id.
    /// </summary>
    private async Task MirrorDeleteToMasterAsync(IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        if (master == null) return;
        var s = Operator();
        if (s == null) return;
        await master.MirrorDeleteAsync(s.UserId, fields, ct);
    }

    /// <summary>
    /// Throws InvalidOperationException when the organization has no logbook. Order: prepare
    /// fields, upsert (not confirmations-only), mirror to primary only on insert, mirror to master
    /// on every outcome, then try a Club Log realtime upload only for inserted rows that have an id
    /// and a realtime source. Club Log failures are swallowed; the master mirror is not wrapped, so
    /// its exceptions reach the caller after the row is already written.
    /// </summary>
    public async Task<IngestResult> UpsertAsync(Guid orgId, IReadOnlyDictionary<string, string> fields, string source, CancellationToken ct)
    {
        var logbook = await db.Logbooks.AsNoTracking().FirstOrDefaultAsync(l => l.OrganizationId == orgId, ct)
                      ?? throw new InvalidOperationException("no logbook");
        var resolved = await PrepareAsync(fields, source, ct);
        // EF may report no provider name; in that case the hot path is told "sqlite".
        var hot = new QsoHotPath(await OpenAsync(ct), db.Database.ProviderName ?? "sqlite");
        var ingest = await hot.UpsertAsync(orgId, logbook.Id, resolved, source, ct, false, null);
        // The action is a plain string; only "inserted" triggers the primary mirror.
        if (ingest.Action == "inserted") await MirrorToPrimaryAsync(resolved, source, ct);
        await MirrorToMasterAsync(resolved, source, ct);
        if (ingest.Action == "inserted" && clubLogLive != null && ClubLogApi.UsesRealtime(source) && ingest.QsoId is { } qid)
        {
            try { await clubLogLive.TryRealtimeUploadAsync(orgId, qid, resolved, source, ct); }
            catch { /* best-effort */ }
        }
        return ingest;
    }

    /// <summary>
    /// Status of the job queued by the most recent detailed import. It is reset to null at the
    /// start of each import, so null afterwards means the batch was mirrored inline or not at all.
    /// </summary>
    public PrimaryMirrorJobStatus? LastBackground { get; private set; }

    public QsoIngestService(LogbookDbContext db, SettingsStore settings, UndoBuffer undo, CallbookLookup lookup, LogSyncTarget? logSync = null, IHttpContextAccessor? http = null, StationDesk? desk = null, MasterDbService? master = null, UserSecretsService? secrets = null, PrimaryMirrorQueue? jobs = null, StationLoadBalancer? load = null, AccountDbContext? accounts = null, ClubLogLiveSync? clubLogLive = null, UserSendGate? sends = null)
    {
        this.db = db;
        this.settings = settings;
        this.undo = undo;
        this.lookup = lookup;
        this.logSync = logSync;
        this.http = http;
        this.desk = desk;
        this.master = master;
        this.secrets = secrets;
        this.jobs = jobs;
        this.load = load;
        this.accounts = accounts;
        this.clubLogLive = clubLogLive;
        this.sends = sends;
    }

    /// <summary>
    /// Returns Processed, which also counts rows that failed or were skipped.
    /// </summary>
    public async Task<int> ImportAdifAsync(Guid orgId, string adif, string source, CancellationToken ct) =>
        (await ImportAdifDetailedAsync(orgId, adif, source, null, ct)).Processed;

    public Task<IngestCounts> ImportAdifDetailedAsync(Guid orgId, string adif, string source, IProgress<string>? progress, CancellationToken ct) =>
        ImportAdifDetailedAsync(orgId, adif, source, progress, ct, confirmationsOnly: false);

    /// <summary>
    /// Imports into this service's own context first. Nothing is mirrored when the import is
    /// confirmations-only or when nothing was created or updated; for example, 10 records that are
    /// all skipped return at once. Otherwise it tries to queue the primary mirror. If that is
    /// refused, it imports the whole ADIF into primary inline and then rebuilds the master
    /// aggregate, because individual records in a bulk import are never mirrored to master one by
    /// one.
    /// </summary>
    public async Task<IngestCounts> ImportAdifDetailedAsync(Guid orgId, string adif, string source, IProgress<string>? progress, CancellationToken ct, bool confirmationsOnly)
    {
        LastBackground = null;
        var counts = await ImportAdifOnAsync(db, orgId, adif, source, progress, ct, confirmationsOnly, waitForIdle: false);
        if (confirmationsOnly || counts.Created + counts.Updated == 0) return counts;

        // A queued job carries RebuildMaster = true, so the rebuild below is left to the job.
        if (await TryQueuePrimaryMirrorAsync(adif, source, counts, ct)) return counts;

        await MirrorAdifToPrimaryAsync(adif, source, ct);
        if (master != null)
        {
            var s = Operator();
            // Rebuild failures are ignored, so the counts are still returned to the caller.
            if (s != null) { try { await master.RebuildAsync(s.UserId, ct); } catch { /* direct mirror already wrote */ } }
        }
        return counts;
    }

    /// <summary>
    /// Opens a separate SQLite file, keeps its connection open for the life of that context, and
    /// imports into the organization found there. The context is disposed on return. This path
    /// performs no mirroring of its own.
    /// </summary>
    public async Task<IngestCounts> ImportAdifIntoAsync(
        string sqlitePath,
        string adif,
        string source,
        bool confirmationsOnly,
        IProgress<string>? progress,
        CancellationToken ct,
        bool waitForIdle = false)
    {
        await using var target = LogbookContextFactory.OpenSqlite(sqlitePath);
        await target.Database.OpenConnectionAsync(ct);
        var org = await OrganizationQuery.RequireAsync(target.Organizations.AsNoTracking(), ct);
        return await ImportAdifOnAsync(target, org.Id, adif, source, progress, ct, confirmationsOnly, waitForIdle);
    }

    /// <summary>
    /// Shared import loop. Blank input or an empty LotW report returns all-zero counts without
    /// touching the database. Records are written in chunks, one transaction per chunk. The chunk
    /// size is the balancer's value, or 200 without one, and never less than 25. For example, 530
    /// records with no balancer make chunks 0–199, 200–399 and 400–529; a balancer chunk size of 10
    /// is raised to 25.
    /// </summary>
    private async Task<IngestCounts> ImportAdifOnAsync(
        LogbookDbContext target,
        Guid orgId,
        string adif,
        string source,
        IProgress<string>? progress,
        CancellationToken ct,
        bool confirmationsOnly,
        bool waitForIdle)
    {
        if (string.IsNullOrWhiteSpace(adif) || LotwReport.IsEmpty(adif)) return new IngestCounts(0, 0, 0, 0, 0);
        var doc = AdifCodec.Parse(adif);
        var logbook = await target.Logbooks.AsNoTracking().FirstOrDefaultAsync(l => l.OrganizationId == orgId, ct)
                      ?? throw new InvalidOperationException("no logbook");
        // Uses the target context's own connection, which may be a different database from this
        // service's db.
        var conn = await OpenOnAsync(target, ct);
        var hot = new QsoHotPath(conn, target.Database.ProviderName ?? "sqlite");
        int created = 0, updated = 0, failed = 0, skipped = 0, processed = 0;
        var total = doc.Records.Count;
        var i = 0;
        while (i < total)
        {
            if (sends != null) await sends.WaitAsync(ct);
            var chunk = Math.Max(25, load?.ChunkSize() ?? 200);
            var end = Math.Min(i + chunk, total);
            // The lambda reads i and end, which stay fixed until it finishes because i is only
            // advanced after the await.
            await hot.RunInTxAsync(async () =>
            {
                for (var j = i; j < end; j++)
                {
                    // Every record is counted, including those that throw.
                    processed++;
                    try
                    {
                        var raw = doc.Records[j].AsDict();
                        var fields = await PrepareAsync(raw, source, ct);
                        // The external identity is always passed as null, so matching relies on
                        // the hot path and the fields alone.
                        var ingest = await hot.UpsertAsync(orgId, logbook.Id, fields, source, ct, confirmationsOnly, null);
                        // Any action other than "inserted" or "skipped" is counted as updated.
                        if (ingest.Action == "inserted") { created++; }
                        else if (ingest.Action == "skipped") { skipped++; }
                        else { updated++; }
                    }
                    catch { failed++; }
                    // Reports every 25th record and the last one; for 530 records that is 25, 50,
                    // …, 525, then 530.
                    if (progress != null && (processed % 25 == 0 || processed == total)) progress.Report($"{processed}/{total}");
                }
                // The value returned here is not used.
                return 0;
            });
            i = end;
            // There is no yield after the final chunk.
            if (i < total)
            {
                // With waitForIdle and a balancer present, the balancer decides how long to wait;
                // otherwise the loop just yields once.
                if (waitForIdle && load != null) await load.YieldIfBusyAsync(ct);
                else await Task.Yield();           // SQLite commit yield: queued logbook/monitor work runs here
            }
        }
        // Argument order is processed, created, updated, failed, skipped.
        return new IngestCounts(processed, created, updated, failed, skipped);
    }

    /// <summary>
    /// Writes the import batch to a durable file and queues the UI-tier → primary step.
    /// </summary>
    private async Task<bool> TryQueuePrimaryMirrorAsync(string adif, string source, IngestCounts counts, CancellationToken ct)
    {
        // Returning false tells the caller to mirror inline. It also returns false when the source
        // is not mirrored, the current log is primary, there is no primary path, both paths point
        // at the same SQLite file, or no operator is known.
        if (jobs == null || logSync == null) return false;
        if (!LogSyncPolicy.MirrorsToPrimary(source)) return false;
        var plan = await logSync.ResolveAsync(ct);
        if (plan.CurrentIsPrimary || string.IsNullOrWhiteSpace(plan.Primary.Path)) return false;
        if (LogSyncPolicy.SameSqlite(plan.Current.Path, plan.Primary.Path)) return false;

        var op = Operator();
        if (op == null) return false;

        // The ADIF is saved under the job id before the job is enqueued, so the job can read the
        // batch from disk later.
        Directory.CreateDirectory(RuntimePaths.JobsDir);
        var id = Guid.NewGuid();
        var adifPath = Path.Combine(RuntimePaths.JobsDir, id.ToString("N") + ".adi");
        await File.WriteAllTextAsync(adifPath, adif, ct);

        // Looks for the email on the account row first, then in the operator's settings. Lookup
        // errors are ignored, and an empty result is stored as null on the job.
        string email = "";
        if (accounts != null)
        {
            try
            {
                var row = await accounts.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == op.UserId, ct);
                email = (row?.Email ?? "").Trim();
            }
            catch { }
        }
        if (string.IsNullOrWhiteSpace(email) && secrets != null)
        {
            try
            {
                var st = await secrets.GetSettingsAsync(op.UserId, ct);
                email = (st?.OperatorEmail ?? "").Trim();
            }
            catch { }
        }

        LastBackground = jobs.Enqueue(new PrimaryMirrorJob
        {
            Id = id,
            UserId = op.UserId,
            Username = op.Username,
            DisplayName = op.DisplayName,
            ExtraPath = plan.Current.Path,
            ExtraSlug = plan.Current.Slug,
            ExtraName = plan.Current.Name,
            PrimaryPath = plan.Primary.Path,
            Source = source,
            AdifPath = adifPath,
            Imported = counts.Processed,
            Email = string.IsNullOrWhiteSpace(email) ? null : email,
            RebuildMaster = true,
            EnqueuedUtc = DateTimeOffset.UtcNow,
        });
        return true;
    }

    /// <summary>
    /// Best-effort single-QSO mirror. Skipped when sharing one SQLite with primary.
    /// </summary>
    private async Task MirrorToPrimaryAsync(IReadOnlyDictionary<string, string> fields, string source, CancellationToken ct)
    {
        // Applies the same source and path checks as the queued mirror. The lookup of logSync runs
        // outside the try, while everything that touches the primary file is wrapped so its
        // failures are dropped.
        if (logSync == null || !LogSyncPolicy.MirrorsToPrimary(source)) return;
        var plan = await logSync.ResolveAsync(ct);
        if (plan.CurrentIsPrimary || string.IsNullOrWhiteSpace(plan.Primary.Path)) return;
        if (LogSyncPolicy.SameSqlite(plan.Current.Path, plan.Primary.Path)) return;
        try
        {
            await using var target = LogbookContextFactory.OpenSqlite(plan.Primary.Path);
            await target.Database.OpenConnectionAsync(ct);
            var org = await OrganizationQuery.RequireAsync(target.Organizations.AsNoTracking(), ct);
            var owner = await target.Logbooks.AsNoTracking().FirstOrDefaultAsync(l => l.OrganizationId == org.Id, ct)
                        ?? throw new InvalidOperationException("no logbook");
            // The connection is already open here because OpenConnectionAsync ran above, and the
            // primary logbook is always treated as SQLite.
            var hot = new QsoHotPath(target.Database.GetDbConnection(), "sqlite");
            await hot.UpsertAsync(org.Id, owner.Id, fields, source, ct);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Re-imports the full ADIF into primary, including records that were skipped locally, using
    /// the same guards as the single-QSO mirror.
    /// </summary>
    private async Task MirrorAdifToPrimaryAsync(string adif, string source, CancellationToken ct)
    {
        if (logSync == null || !LogSyncPolicy.MirrorsToPrimary(source)) return;
        var plan = await logSync.ResolveAsync(ct);
        if (plan.CurrentIsPrimary || string.IsNullOrWhiteSpace(plan.Primary.Path)) return;
        if (LogSyncPolicy.SameSqlite(plan.Current.Path, plan.Primary.Path)) return;
        try
        {
            await ImportAdifIntoAsync(plan.Primary.Path, adif, source, confirmationsOnly: false, progress: null, ct);
        }
        catch { /* best-effort */ }
    }

    public async Task<IReadOnlyList<QsoRow>> SearchAsync(Guid orgId, QsoSearchQuery query, CancellationToken ct)
    {
        // Opens the connection only if it is closed. Once opened this way, EF Core keeps it open
        // for the context's later calls.
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        return await hot.SearchAsync(orgId, query, ct);
    }

    /// <summary>One indexed page plus total match count.</summary>
    public async Task<(IReadOnlyList<QsoRow> Items, int Total)> SearchPageAsync(Guid orgId, QsoSearchQuery query, CancellationToken ct)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        return await hot.SearchPageAsync(orgId, query, ct);
    }

    public async Task<int> CountAsync(Guid orgId, CancellationToken ct)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        return await hot.CountAsync(orgId, ct);
    }

    /// <summary>
    /// Loads the matching rows and serializes them into one ADIF string.
    /// </summary>
    public async Task<string> ExportAdifAsync(Guid orgId, QsoSearchQuery query, CancellationToken ct)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        var snaps = await hot.LoadExportAsync(orgId, query, ct);
        return AdifLedger.Serialize(snaps);
    }

    /// <summary>Streamed ADIF (large logs) — same rows as <see cref="ExportAdifAsync"/>.</summary>
    public async Task WriteAdifAsync(Guid orgId, QsoSearchQuery query, Stream stream, CancellationToken ct)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        // Rows are loaded exactly as in ExportAdifAsync; only the output goes to the stream
        // instead of being returned as a string.
        var snaps = await hot.LoadExportAsync(orgId, query, ct);
        await AdifLedger.WriteAsync(stream, snaps, ct);
    }

    /// <summary>
    /// If the row is not found, there is no undo entry and no mirroring, but the delete is still
    /// issued. Master mirror errors reach the caller; Club Log delete errors are swallowed.
    /// </summary>
    public async Task DeleteAsync(Guid orgId, Guid qsoId, CancellationToken ct)
    {
        var conn = await OpenAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        // The snapshot has to be read before the delete, because afterwards there is nothing left
        // to serialize for undo or mirrors.
        var snap = await hot.GetSnapshotAsync(orgId, qsoId, ct);
        if (snap != null) undo.Remember(qsoId, AdifLedger.Serialize([snap]));
        await hot.DeleteAsync(orgId, qsoId, ct);
        if (snap != null)
        {
            var f = AdifLedger.ToFields(snap);
            await MirrorDeleteToMasterAsync(f, ct);
            if (clubLogLive != null)
            {
                try { await clubLogLive.TryDeleteRemoteAsync(orgId, f, ct); }
                catch { /* best-effort */ }
            }
        }
    }

    /// <summary>Deletes the local QSO that matches the fields.</summary>
    public async Task<int> DeleteMatchAsync(Guid orgId, IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        var conn = await OpenAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        // FindMatchAsync yields at most one id, so each call deletes at most one row and returns 1
        // or 0.
        var match = await hot.FindMatchAsync(orgId, fields, ct);
        if (match == null) return 0;
        await DeleteAsync(orgId, match.Value, ct);
        return 1;
    }

    public async Task<int> UndoLastDeleteAsync(Guid orgId, CancellationToken ct)
    {
        // A null entry means there is nothing to undo, so the method returns 0.
        var entry = undo.Take();
        if (entry == null) return 0;
        var (_, adif) = entry.Value;
        // Restores the row through the full import path under source "undo", so preparation and
        // any mirrors the sync policy allows for that source run as usual.
        return await ImportAdifAsync(orgId, adif, "undo", ct);
    }

    public async Task<Dictionary<string, string>?> GetFieldsAsync(Guid orgId, Guid qsoId, CancellationToken ct)
    {
        var conn = await OpenAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        var snap = await hot.GetSnapshotAsync(orgId, qsoId, ct);
        // Returns null when the row does not exist.
        return snap == null ? null : AdifLedger.ToFields(snap);
    }

    /// <summary>
    /// Fills missing callbook fields for every row not yet sealed, then seals each row so repeated sweeps skip it.
    /// Returns the scan counts.
    /// </summary>
    public async Task<CallbookEnrichResult> EnrichCallbookAsync(Guid orgId, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("loading pending…");
        var conn = await OpenAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        // Counts every row, while only unsealed rows are loaded, so alreadyDone is their
        // difference, floored at zero. For example, 1000 rows with 120 unsealed give 880.
        var total = await hot.CountAsync(orgId, ct);
        var snaps = await hot.LoadExportAsync(orgId,
            new QsoSearchQuery { Take = 0, UnsealedCallbookOnly = true }, ct);
        var alreadyDone = Math.Max(0, total - snaps.Count);
        progress?.Report($"{snaps.Count} pending · {alreadyDone} already scanned");
        // Results are cached per call sign, ignoring case, including empty results, so repeated
        // calls cost one lookup per sweep.
        var hits = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var scanned = 0; var skipped = 0; var filled = 0; var sealedOnly = 0; var empty = 0; var failed = 0;
        string? firstError = null;
        foreach (var snap in snaps)
        {
            ct.ThrowIfCancellationRequested();
            scanned++;
            var fields = AdifLedger.ToFields(snap);
            var call = (fields.GetValueOrDefault("CALL") ?? snap.Call).Trim().ToUpperInvariant();
            // Loaded rows are checked for a seal again; any that are already sealed are counted as
            // skipped and left untouched.
            if (CallbookLookup.IsSealed(fields))
            {
                skipped++;
                progress?.Report($"{scanned}/{snaps.Count} · {call}");
            }
            else
            {
                try
                {
                    // Rows with nothing to fill are sealed without any lookup.
                    if (!CallbookLookup.NeedsFill(fields))
                    {
                        CallbookLookup.Seal(fields);
                        await hot.PatchAsync(orgId, snap.Id, fields, ct);
                        sealedOnly++;
                        progress?.Report($"{scanned}/{snaps.Count} · {call}");
                        continue;
                    }
                    // A row with no call sign cannot be looked up, so it is sealed and counted as
                    // skipped, with no progress report.
                    if (call.Length == 0)
                    {
                        CallbookLookup.Seal(fields);
                        await hot.PatchAsync(orgId, snap.Id, fields, ct);
                        skipped++;
                        continue;
                    }
                    if (!hits.TryGetValue(call, out var h))
                    {
                        progress?.Report($"{scanned}/{snaps.Count} · lookup {call}");
                        h = await lookup.LookupAsync(call, ct, false);
                        hits[call] = h;
                    }
                    // An empty callbook result marks the DXCC status as callbook-empty only when
                    // the row has no DXCC, and still seals the row.
                    if (h.Count == 0)
                    {
                        if (!CallbookLookup.HasValue(fields, "DXCC")) fields["APP_SENTINEL_DXCC"] = "callbook-empty";
                        CallbookLookup.Seal(fields);
                        await hot.PatchAsync(orgId, snap.Id, fields, ct);
                        empty++;
                        progress?.Report($"{scanned}/{snaps.Count} · {call}");
                        continue;
                    }
                    var fill = CallbookLookup.ToAdif(h);
                    // ApplyMissing fills only absent fields and returns how many it added; the
                    // DXCC mapper then runs after the callbook fill.
                    var added = CallbookLookup.ApplyMissing(fields, fill);
                    DxccMapper.ApplyTo(fields, DxccMapper.Decide(call, snap.StartUtc));
                    if (!CallbookLookup.HasValue(fields, "DXCC") && !CallbookLookup.HasValue(fields, "COUNTRY"))
                        fields["APP_SENTINEL_DXCC"] = "callbook-empty";
                    CallbookLookup.Seal(fields);
                    await hot.PatchAsync(orgId, snap.Id, fields, ct);
                    // A row counts as filled only if the callbook added at least one field.
                    if (added > 0) filled++;
                    else sealedOnly++;
                }
                catch (Exception ex)
                {
                    // A failed row is not sealed, so the next sweep retries it. Only the first
                    // error message is returned.
                    failed++;
                    firstError ??= ex.Message;
                    ActivityLog.Write("qrz", "fail " + call + " " + ex.Message);
                }
                progress?.Report($"{scanned}/{snaps.Count} · {call}");
            }
        }
        // The "sealed" figure combines rows sealed without a fill and rows that were skipped.
        ActivityLog.Write("qrz", $"done pending={scanned} already={alreadyDone} filled={filled} sealed={sealedOnly + skipped} empty={empty} fail={failed}");
        return new CallbookEnrichResult(scanned, skipped, filled, sealedOnly, empty, failed, firstError, alreadyDone);
    }

    /// <summary>
    /// Targeted pass over rows whose DXCC is empty: re-resolve country (maritime first so 2W* is not overwritten by QRZ country=BRAZIL text).
    /// </summary>
    /// <param name="take">Max rows this call, clamped to 1..200.</param>
    /// <param name="ct">Cancels this (possibly background) request only — not a process-wide gate.</param>
    public async Task<int> FillEmptyDxccAsync(Guid orgId, int take, CancellationToken ct)
    {
        // Clamps take to 1..200, so 0 becomes 1 and 500 becomes 200, and returns how many rows end
        // with a DXCC.
        var conn = await OpenAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        var snaps = await hot.LoadExportAsync(orgId,
            new QsoSearchQuery { EmptyDxcc = true, Take = Math.Clamp(take, 1, 200) }, ct);
        if (snaps.Count == 0) return 0;

        var filled = 0;
        foreach (var snap in snaps)
        {
            ct.ThrowIfCancellationRequested();
            var fields = AdifLedger.ToFields(snap);
            var call = (fields.GetValueOrDefault("CALL") ?? snap.Call).Trim().ToUpperInvariant();
            // A blank call sign is skipped without sealing, so the row stays eligible for the next
            // pass.
            if (string.IsNullOrEmpty(call)) continue;
            // The normalized call sign is written back, so the patch stores it trimmed and
            // uppercased.
            fields["CALL"] = call;
            try
            {
                var decision = DxccMapper.Decide(call, snap.StartUtc);
                // A maritime decision is applied and sealed with no callbook lookup.
                if (decision.Source == "maritime")
                {
                    DxccMapper.ApplyTo(fields, decision);
                    CallbookLookup.Seal(fields);
                    await hot.PatchAsync(orgId, snap.Id, fields, ct);
                    continue;
                }

                // The mapper runs before the lookup, so the lookup is skipped when the mapper
                // alone supplies DXCC. It runs again afterwards so its decision overrides callbook
                // values.
                DxccMapper.ApplyTo(fields, decision);
                if (!CallbookLookup.HasValue(fields, "DXCC"))
                    await lookup.FillMissingAsync(fields, ct);
                DxccMapper.ApplyTo(fields, decision);
                if (!CallbookLookup.HasValue(fields, "DXCC"))
                    fields["APP_SENTINEL_DXCC"] = "callbook-empty";
                CallbookLookup.Seal(fields);
                await hot.PatchAsync(orgId, snap.Id, fields, ct);
                if (CallbookLookup.HasValue(fields, "DXCC")) filled++;
            }
            catch (Exception ex)
            {
                // The failure is logged and the row is left unpatched and unsealed.
                ActivityLog.Write("qrz", "fail " + call + " " + ex.Message);
            }
        }
        if (filled > 0) ActivityLog.Write("qrz", $"empty-dxcc filled={filled} scanned={snaps.Count}");
        return filled;
    }

    private async Task<Dictionary<string, string>> PrepareAsync(IReadOnlyDictionary<string, string> fields, string source, CancellationToken ct)
    {
        // Copies into a case-insensitive dictionary, so the caller's fields stay unchanged and
        // keys match regardless of case.
        var resolved = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);

        // LoTW's own-call plumbing becomes the log's STATION_CALLSIGN (QSO Owner Callsign in this app).
        if (!Has(resolved, "STATION_CALLSIGN") && Has(resolved, "APP_LOTW_OWNCALL"))
            resolved["STATION_CALLSIGN"] = resolved["APP_LOTW_OWNCALL"].Trim().ToUpperInvariant();

        // A log import may carry no STATION_CALLSIGN. Resolve the operator's
        // OWNING station so DXCC and view-space have a definite context.
        // Only when unset; an imported call always wins.
        if (!Has(resolved, "STATION_CALLSIGN"))
        {
            var owner = await ResolveOperatorStationCallsignAsync(ct);
            if (!string.IsNullOrWhiteSpace(owner))
                resolved["STATION_CALLSIGN"] = owner;
        }

        // Callbook filling runs only for sources CallbookLookup treats as interactive.
        if (CallbookLookup.IsInteractive(source))
        {
            try { await lookup.FillMissingAsync(resolved, ct); }
            catch { /* callbook is best-effort — never fails an import */ }
        }

        // DXCC mapping runs last so it sees any callbook-filled values. Without QSO_DATE the start
        // time passed to the mapper is null.
        if (resolved.TryGetValue("CALL", out var call) && !string.IsNullOrWhiteSpace(call))
        {
            DateTimeOffset? start = null;
            if (resolved.TryGetValue("QSO_DATE", out var raw))
                start = AdifCodec.ParseDateTime(raw, resolved.GetValueOrDefault("TIME_ON"));
            DxccMapper.ApplyTo(resolved, DxccMapper.Decide(call, start));
        }
        return resolved;
    }

    /// <summary>
    /// Operator's owning station for imports that carry no STATION_CALLSIGN. Reads the account's
    /// OperatorCallsign ("QSO Owner Callsign"; username is the fallback) through the authenticated
    /// platform context or the harvest-scoped background identity.
    /// </summary>
    private async Task<string?> ResolveOperatorStationCallsignAsync(CancellationToken ct)
    {
        Guid? userId = null;
        string? username = null;
        var ctx = http?.HttpContext;
        // The identity is taken from the first source that has one: the HTTP session, the
        // background operator, the principal stored in HttpContext.Items, then the station desk.
        // Operator() does not consult the Items principal.
        if (ctx != null && AccountAuth.Current(ctx) is { } auth) { userId = auth.UserId; username = auth.Username; }
        else if (BackgroundOperator.Value is { } bg) { userId = bg.UserId; username = bg.Username; }
        else if (ctx?.Items["sentinel.principal"] is SentinelLogBook.Core.Security.Principal lic)
        { userId = lic.UserId; username = lic.Username; }
        else if (desk?.Current is { } op) { userId = op.UserId; username = op.Username; }

        // The settings callsign takes priority; if it is missing or the lookup fails, the username
        // is used, then the bootstrap callsign. The result can be an empty string, which
        // PrepareAsync ignores.
        if (userId is { } uid && secrets != null)
        {
            try
            {
                var net = await secrets.GetSettingsAsync(uid, ct);
                if (!string.IsNullOrWhiteSpace(net?.OperatorCallsign))
                    return net.OperatorCallsign.Trim().ToUpperInvariant();
            }
            catch { /* best effort */ }
        }

        if (!string.IsNullOrWhiteSpace(username)) return username.Trim().ToUpperInvariant();
        return (settings.Current.BootstrapCallsign ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Whitespace-only values count as missing.
    /// </summary>
    private static bool Has(IReadOnlyDictionary<string, string> fields, string key) =>
        fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Re-derives DXCC when CALL is present, then patches the row. The master mirror receives only
    /// these patch fields plus the mapped DXCC, under source "patch"; nothing is mirrored to
    /// primary or Club Log.
    /// </summary>
    public async Task PatchAsync(Guid orgId, Guid qsoId, IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        var resolved = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
        if (resolved.TryGetValue("CALL", out var call) && !string.IsNullOrWhiteSpace(call))
        {
            DateTimeOffset? start = null;
            if (resolved.TryGetValue("QSO_DATE", out var raw))
                start = AdifCodec.ParseDateTime(raw, resolved.GetValueOrDefault("TIME_ON"));
            // No external store lookup here: the inline editor Save must commit immediately.
            DxccMapper.ApplyTo(resolved, DxccMapper.Decide(call, start));
        }
        var conn = await OpenAsync(ct);
        var hot = new QsoHotPath(conn, db.Database.ProviderName ?? "sqlite");
        await hot.PatchAsync(orgId, qsoId, resolved, ct);
        // Confirm (and any patch) must reach the master aggregate immediately.
        await MirrorToMasterAsync(resolved, "patch", ct);
    }

    private Task<System.Data.IDbConnection> OpenAsync(CancellationToken ct) => OpenOnAsync(db, ct);

    /// <summary>
    /// Returns EF's own connection object, opening it only when closed, so every hot path on the
    /// same context shares it.
    /// </summary>
    private static async Task<System.Data.IDbConnection> OpenOnAsync(LogbookDbContext target, CancellationToken ct)
    {
        var conn = target.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await target.Database.OpenConnectionAsync(ct);
        return conn;
    }

    /// <summary>
    /// Delegates entirely to DxccReconcile over this service's context.
    /// </summary>
    public Task<int> ReconcileDxccAsync(Guid orgId, CancellationToken ct) => DxccReconcile.ApplyAsync(db, orgId, ct);
}
