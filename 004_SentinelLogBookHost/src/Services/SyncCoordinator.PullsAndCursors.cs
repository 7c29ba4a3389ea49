using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Host;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;

namespace SentinelLogBook.Host.Services;

/// <summary>Synchronizes the station's log with external services: <b>pull</b> downloads and ingests
/// remote ADIF, <b>push</b> uploads the QSOs a service doesn't have yet and marks them uploaded.
/// Per-channel cursors live in the primary log, which may be a different SQLite file than the current one.</summary>
public sealed partial class SyncCoordinator
{
    private async Task<object> SyncHrdlogAsync(SyncPass pass, CancellationToken ct, StationSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.HrdlogCallsign) || string.IsNullOrWhiteSpace(s.HrdlogCode))
            return Bypass("hrdlog");

        var org = await OrganizationQuery.RequireAsync(db.Organizations, ct);
        var plan = await logSync.ResolveAsync(ct);
        var imported = 0;
        var created = 0;
        var updated = 0;
        string? error;

        if (pass != SyncPass.Push)
        {
            var http = this.http.CreateClient();
            http.Timeout = TimeSpan.FromMinutes(5);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");
            var url = "https://robot.hrdlog.net/GetADIF.aspx?Callsign=" + Uri.EscapeDataString(s.HrdlogCallsign)
                      + "&Code=" + Uri.EscapeDataString(s.HrdlogCode);
            using var resp = await http.GetAsync(url, ct);
            var adif = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode && adif.Contains("<EOH>", StringComparison.OrdinalIgnoreCase))
            {
                var counts = await PullAdifAsync(plan, adif, "hrdlog", PullKind.QslDump, null, "", ct);
                // The primary's `Created` is the only real "new rows" number; a secondary target re-runs
                // the merge against the source DB, where every row already exists ⇒ `Created == 0`.
                // Count those `Updated`-only passes only toward the toast (`Imported`), never as "new".
                created = plan.CurrentIsPrimary ? counts.Created : 0;
                updated = counts.Updated;
                imported = created + updated;
            }
            else if (!resp.IsSuccessStatusCode)
                return new { ok = false, source = "hrdlog", error = "HTTP " + (int)resp.StatusCode };
        }

        // Upload our unsent QSOs too; a failed push doesn't undo a fetch that already succeeded,
        // it only colors the reply.
        var push = pass == SyncPass.Pull ? null : await PushHrdlogAsync(s, org.Id, ct);
        // A pull-only pass has no push, so it counts as ok. The error text prefers the service's
        // own reason.
        var ok = push is null || ExtractOk(push);
        error = ok ? null : (ExtractString(push!, "reason") ?? "HRDLog push failed");

        return new { ok, source = "hrdlog", created, updated, imported, push, error };
    }

    private async Task<object> PushHrdlogAsync(StationSettings s, Guid orgId, CancellationToken ct)
    {
        var ids = await UnsentQsoIdsAsync(orgId, "hrdlog", ct);
        if (ids.Count == 0)
            return new { ok = true, uploaded = 0, considered = 0 };
        var adif = await ingest.ExportAdifAsync(orgId, new QsoSearchQuery { Ids = ids, Take = ids.Count }, ct);
        // An export with no header means none of the ids produced a record. This reports ok and
        // leaves the QSOs unmarked, so they are tried again next time.
        if (string.IsNullOrWhiteSpace(adif) || !adif.Contains("<EOH>", StringComparison.OrdinalIgnoreCase))
            return new { ok = true, uploaded = 0, considered = ids.Count };
        try
        {
            var http = this.http.CreateClient();
            http.Timeout = TimeSpan.FromMinutes(5);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");
            var form = new Dictionary<string, string>
            {
                ["Callsign"] = s.HrdlogCallsign,
                ["Code"] = s.HrdlogCode,
                ["App"] = "SentinelLogBook",
                ["ADIF"] = adif,
            };
            using var resp = await http.PostAsync(
                "https://robot.hrdlog.net/NewEntry.aspx",
                new FormUrlEncodedContent(form), ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var ok = resp.IsSuccessStatusCode && HrdlogUploadSucceeded(body);
            // QSOs are marked uploaded only after the body confirms success. A refused upload
            // leaves them unsent for the next push.
            if (ok)
                await MarkChannelUploadedAsync(ids, "hrdlog", ct);
            // The reason is cut to at most 160 characters of the reply body.
            return new { ok, uploaded = ok ? ids.Count : 0, considered = ids.Count,
                reason = body.Substring(0, Math.Min(160, body.Length)) };
        }
        catch (Exception e)
        {
            // Network and timeout failures become a not-ok result, so one service's outage does
            // not stop the sync.
            return new { ok = false, uploaded = 0, considered = ids.Count, error = e.Message };
        }
    }

    /// <summary>HRDLog's endpoint answers 200 even when nothing was logged, with a body that mentions the
    /// real reason, while a good upload says "Result: OK" / ">OK<". Reading the body, not just
    /// the HTTP envelope, is the only way to know an upload actually landed.</summary>
    internal static bool HrdlogUploadSucceeded(string body)
        => !string.IsNullOrWhiteSpace(body)
           && !body.Contains("error", StringComparison.OrdinalIgnoreCase)
           && (body.Contains(">OK<", StringComparison.OrdinalIgnoreCase)
               || body.Contains("Result: OK", StringComparison.OrdinalIgnoreCase));

    private async Task<object> SyncHamqthAsync(CancellationToken ct, StationSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.HamqthUsername) || string.IsNullOrWhiteSpace(s.HamqthPassword))
            return Bypass("hamqth");

        // Upload-only: send just the QSOs not yet uploaded to HAMQTH.
        var org = await OrganizationQuery.RequireAsync(db.Organizations, ct);
        var ids = await UnsentQsoIdsAsync(org.Id, "hamqth", ct);
        if (ids.Count == 0)
            return new { ok = true, source = "hamqth", uploaded = 0, considered = 0 };
        var query = new QsoSearchQuery { Ids = ids, Take = ids.Count };
        var adif = await ingest.ExportAdifAsync(org.Id, query, ct);
        if (string.IsNullOrWhiteSpace(adif) || !adif.Contains("<EOH>", StringComparison.OrdinalIgnoreCase))
            return new { ok = true, source = "hamqth", uploaded = 0, considered = ids.Count, reason = "nothing to send" };

        try
        {
            var http = this.http.CreateClient();
            http.Timeout = TimeSpan.FromMinutes(5);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");
            // HAMQTH's multipart file field is `f`, and `c` names whose log the file belongs to — the
            // callsign being logged — not the account login.
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(s.HamqthUsername), "u");
            form.Add(new StringContent(s.HamqthPassword), "p");
            // The logged callsign is preferred, and the login name is used when none is set.
            form.Add(new StringContent(First(s.BootstrapCallsign, s.HamqthUsername)), "c");
            form.Add(new StringContent("OK"), "send_log");
            // The third argument makes this a file part named log.adi rather than a plain field.
            form.Add(new StringContent(adif), "f", "log.adi");
            using var resp = await http.PostAsync("https://www.hamqth.com/prg_log_upload.php", form, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // HAMQTH returns HTTP 200 even on auth/file refusals, so the body is the real signal: a
            // successful upload literally reports "log uploaded successfully". Anything else is
            // reported back and not marked uploaded.
            var ok = body.Contains("log uploaded successfully", StringComparison.OrdinalIgnoreCase);
            if (ok)
                await MarkChannelUploadedAsync(ids, "hamqth", ct);
            return new
            {
                ok,
                source = "hamqth",
                uploaded = ok ? ids.Count : 0,
                considered = ids.Count,
                status = (int)resp.StatusCode,
                reason = body.Substring(0, Math.Min(160, body.Length)),
            };
        }
        catch (Exception e)
        {
            return new { ok = false, source = "hamqth", considered = ids.Count, reason = e.Message };
        }
    }

    /// <summary>Supplies the path of the TQSL executable, when set.</summary>
    public Func<string>? TqslExecutableOverride { get; set; }

    /// <summary>Replaces the launch of the TQSL process, when set.</summary>
    public Func<System.Diagnostics.ProcessStartInfo, CancellationToken, Task<int>>? TqslProcessRunnerOverride { get; set; }

    /// <summary>Ingests a downloaded ADIF file. When the current log is the primary, it is imported there
    /// directly; otherwise it goes into the primary log first, and the current log only takes the
    /// remote confirmations (never for a QSL dump, nor while the current log holds no QSOs).</summary>
    private async Task<IngestCounts> PullAdifAsync(
        LogSyncPlan plan,
        string adif,
        string source,
        PullKind kind,
        IProgress<string>? progress,
        string progressPrefix,
        CancellationToken ct)
    {
        // Progress is only wrapped when both a sink and a prefix exist. Otherwise the caller's
        // sink, which may be null, is passed through unchanged.
        var wrapped = progress is null || string.IsNullOrEmpty(progressPrefix)
            ? progress
            : new Progress<string>(p => progress.Report(progressPrefix + p));

        if (plan.CurrentIsPrimary)
        {
            var org = await OrganizationQuery.RequireAsync(db.Organizations, ct);
            return await ingest.ImportAdifDetailedAsync(org.Id, adif, source, wrapped, ct);
        }

        // A separate target: the full download goes into the primary log first.
        var primary = await ingest.ImportAdifIntoAsync(plan.Primary.Path, adif, source, false, wrapped, ct, false);
        if (kind == PullKind.QslDump)
            return new IngestCounts(primary.Processed, 0, 0, primary.Failed, primary.Created + primary.Updated);
        // db here is the current, non-primary log. When it holds no QSOs there is nothing for
        // remote confirmations to match, so only the primary counts are returned.
        var primaryHasQsos = await db.Qsos.AnyAsync(ct);
        if (!primaryHasQsos)
            return new IngestCounts(primary.Processed, 0, 0, primary.Failed, primary.Created + primary.Updated);
        var orgLotw = await OrganizationQuery.RequireAsync(db.Organizations, ct);
        // The trailing true marks this as a second ingest into the current log, after the primary
        // already took the full download.
        return await ingest.ImportAdifDetailedAsync(orgLotw.Id, adif, source, wrapped, ct, true);
    }

    /// <summary>Since stamp for a LoTW pull = the primary's cursor if it has one (falling back from
    /// <c>lotw_qsl</c> to <c>lotw</c>), else a catch-up stamp when the primary already has LoTW
    /// confirmations, else the full history.</summary>
    private async Task<string> ResolveLotwSinceAsync(LogSyncPlan plan, string cursorChannel, CancellationToken ct)
    {
        var primaryCursor = await ReadCursorAtAsync(plan.Primary.Path, cursorChannel, ct);
        // A QSL pull with no cursor of its own falls back to the plain LoTW cursor, so switching
        // channels does not restart from full history.
        if (cursorChannel == "lotw_qsl" && primaryCursor is null)
            primaryCursor = await ReadCursorAtAsync(plan.Primary.Path, "lotw", ct);
        if (!string.IsNullOrWhiteSpace(primaryCursor))
            return LotwReport.SinceStamp(primaryCursor);

        // If there are confirmations but no cursor, the log has already been synced by some other
        // route. A catch-up stamp avoids re-downloading everything.
        if (await ChannelHasConfirmationsAtAsync(plan.Primary.Path, "lotw", ct))
            return LotwReport.CatchUpSince(DateTimeOffset.UtcNow);
        // With no cursor and no confirmations, the whole history is requested.
        return "1945-01-01";
    }

    /// <summary>Since stamp for the QSL pull. For a separate target that holds QSOs, the earliest of the
    /// primary's stamp, this log's own stored cursor and the day before its earliest QSO is used, so a
    /// second log's confirmations are re-seen from its own start.</summary>
    private async Task<string> ResolveQslSinceAsync(LogSyncPlan plan, CancellationToken ct)
    {
        var primary = await ResolveLotwSinceAsync(plan, "lotw_qsl", ct);
        // The extra widening only matters for a separate target with its own QSOs. The primary and
        // empty targets reuse the primary's stamp unchanged.
        if (plan.CurrentIsPrimary || !await db.Qsos.AnyAsync(ct))
            return primary;

        var rawExtra = await ReadCursorAsync("lotw_qsl", ct);
        if (rawExtra is null) rawExtra = await ReadCursorAsync("lotw", ct);
        var extraStored = LotwReport.SinceStamp(rawExtra);

        var extraOwnQsoDay = await EarliestQsoDayAsync(ct);
        // Takes the earliest of three stamps, so a second log asks for at least as much history as
        // the primary would. For example, a primary stamp of "2024-03-01", a stored stamp of
        // "2024-05-10" and an earliest QSO on 2023-06-15 (which gives "2023-06-14") resolve to
        // "2023-06-14".
        return Earlier(Earlier(primary, extraStored), extraOwnQsoDay);
    }

    private async Task<string?> EarliestQsoDayAsync(CancellationToken ct)
    {
        // Reached only after AnyAsync found rows, so MinAsync has at least one QSO to read.
        var oldest = await db.Qsos.AsNoTracking().MinAsync(q => q.StartUtc, ct);
        // One day is stepped back so that confirmations stamped on the day of the first QSO still
        // fall inside the requested range.
        var day = oldest.UtcDateTime.AddDays(-1);
        return day.ToString("yyyy-MM-dd");
    }

    private static string? Earlier(string? a, string? b)
        => string.CompareOrdinal(a, b) <= 0 ? a : b;

    private async Task<string> ResolvePullSinceAsync(LogSyncPlan plan, string cursorChannel,
        string confirmationChannel, string firstValue, string seedFormat, CancellationToken ct)
    {
        var rawPrimary = await ReadCursorAtAsync(plan.Primary.Path, cursorChannel, ct);
        if (!string.IsNullOrWhiteSpace(rawPrimary)) return rawPrimary;
        // The same cursor-then-seed rule as LoTW. When confirmations exist without a cursor, the
        // seed is one day before now, formatted with the caller's seedFormat. Otherwise firstValue
        // is used.
        if (await ChannelHasConfirmationsAtAsync(plan.Primary.Path, confirmationChannel, ct))
            return DateTime.UtcNow.AddDays(-1).ToString(seedFormat);
        return firstValue;
    }

    private async Task<bool> LotwUploadWaitingAtAsync(string sqlitePath, CancellationToken ct)
    {
        // When the path names a different SQLite file, a short-lived context is opened on it and
        // disposed before returning. The injected db is used only for the current file.
        if (!LogSyncPolicy.SameSqlite(sqlitePath, CurrentSqlitePath()))
        {
            await using var sourceDb = LogbookContextFactory.OpenSqlite(sqlitePath);
            return await sourceDb.QsoConfirmations.AsNoTracking()
                .AnyAsync(c => c.Channel == "lotw" && c.Status == "queued", ct);
        }

        return await db.QsoConfirmations.AsNoTracking()
            .AnyAsync(c => c.Channel == "lotw" && c.Status == "queued", ct);
    }

    private async Task<bool> ChannelHasConfirmationsAtAsync(string sqlitePath, string channel, CancellationToken ct)
    {
        if (!LogSyncPolicy.SameSqlite(sqlitePath, CurrentSqlitePath()))
        {
            await using var sourceDb = LogbookContextFactory.OpenSqlite(sqlitePath);
            return await sourceDb.QsoConfirmations.AsNoTracking()
                .AnyAsync(c => c.Channel == channel, ct);
        }

        return await db.QsoConfirmations.AsNoTracking().AnyAsync(c => c.Channel == channel, ct);
    }

    private async Task<string?> ReadCursorAtAsync(string sqlitePath, string channel, CancellationToken ct)
    {
        if (!LogSyncPolicy.SameSqlite(sqlitePath, CurrentSqlitePath()))
        {
            await using var sourceDb = LogbookContextFactory.OpenSqlite(sqlitePath);
            var org = await OrganizationQuery.RequireAsync(sourceDb.Organizations.AsNoTracking(), ct);
            var row = await sourceDb.SyncCursors.AsNoTracking()
                .FirstOrDefaultAsync(c => c.OrganizationId == org.Id && c.Channel == channel, ct);
            // Blank cursor values are read as null, so the callers' "no cursor" branches also
            // cover rows that hold only whitespace.
            return string.IsNullOrWhiteSpace(row?.CursorValue) ? null : row.CursorValue;
        }

        return await ReadCursorAsync(channel, ct);
    }

    private async Task WriteCursorAtAsync(string sqlitePath, string channel, string value, CancellationToken ct)
    {
        if (!LogSyncPolicy.SameSqlite(sqlitePath, CurrentSqlitePath()))
        {
            await using var sourceDb = LogbookContextFactory.OpenSqlite(sqlitePath);
            var org = await OrganizationQuery.RequireAsync(sourceDb.Organizations, ct);
            var existing = await sourceDb.SyncCursors
                .FirstOrDefaultAsync(c => c.OrganizationId == org.Id && c.Channel == channel, ct);
            // Insert-or-update keeps a single cursor row per organization and channel. UpdatedAt
            // is only set on update, so a new row keeps whatever default the entity gives it.
            if (existing is null)
                sourceDb.SyncCursors.Add(new SyncCursor { OrganizationId = org.Id, Channel = channel, CursorValue = value });
            else
            {
                existing.CursorValue = value;
                existing.UpdatedAt = DateTimeOffset.UtcNow;
            }
            await sourceDb.SaveChangesAsync(ct);
            return;
        }

        await WriteCursorAsync(channel, value, ct);
    }

    private async Task<string> WriteLotwCursorAsync(string sqlitePath, string channel, string adif,
        string field, string requestedSince, CancellationToken ct)
    {
        // The next cursor comes from the requested since value and the app field of the reply.
        // This lets an empty download still produce a cursor.
        var next = LotwReport.NextCursor(requestedSince, LotwReport.ReadAppField(adif, field));
        await WriteCursorAtAsync(sqlitePath, channel, next, ct);
        return next;
    }

    private async Task MarkChannelConfirmedAsync(IReadOnlyList<Guid> ids, string channel, CancellationToken ct)
    {
        // An empty list returns before any query or save.
        if (ids.Count == 0) return;
        // All matching rows are loaded in one query. Ids that have no row yet get a new confirmed
        // row, so a QSO ends up with at most one new row per channel from this call.
        var rows = await db.QsoConfirmations.Where(c => ids.Contains(c.QsoId) && c.Channel == channel).ToListAsync(ct);
        var known = rows.Select(c => c.QsoId).ToHashSet();
        foreach (var row in rows)
        {
            row.Status = "confirmed";
            row.RcvdAt = DateTimeOffset.UtcNow;
        }
        foreach (var id in ids.Where(id => !known.Contains(id)))
            db.QsoConfirmations.Add(new QsoConfirmation
            {
                QsoId = id,
                Channel = channel,
                Status = "confirmed",
                RcvdAt = DateTimeOffset.UtcNow,
            });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns null when there is no connection string or no Data Source key. The SameSqlite checks
    /// then compare against null.
    /// </summary>
    private string? CurrentSqlitePath()
    {
        var cs = db.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(cs)) return null;
        const string prefix = "Data Source=";
        var i = cs.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        // The value runs to the next semicolon or to the end of the string, e.g. "Data
        // Source=a.db;Cache=Shared" gives "a.db".
        var tail = cs[(i + prefix.Length)..];
        var semi = tail.IndexOf(';');
        return semi >= 0 ? tail[..semi] : tail;
    }

    private async Task<string?> ReadCursorAsync(string channel, CancellationToken ct)
    {
        var org = await OrganizationQuery.RequireAsync(db.Organizations.AsNoTracking(), ct);
        var row = await db.SyncCursors.AsNoTracking()
            .FirstOrDefaultAsync(c => c.OrganizationId == org.Id && c.Channel == channel, ct);
        return string.IsNullOrWhiteSpace(row?.CursorValue) ? null : row.CursorValue;
    }

    private async Task WriteCursorAsync(string channel, string value, CancellationToken ct)
    {
        var org = await OrganizationQuery.RequireAsync(db.Organizations, ct);
        var existing = await db.SyncCursors.FirstOrDefaultAsync(c => c.OrganizationId == org.Id && c.Channel == channel, ct);
        if (existing is null)
            db.SyncCursors.Add(new SyncCursor { OrganizationId = org.Id, Channel = channel, CursorValue = value });
        else
        {
            existing.CursorValue = value;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    private async Task<object> ProbeLotwAsync(StationSettings s, CancellationToken ct)
    {
        // A one-day authenticated range query: an empty or ADIF reply shows the login works,
        // 503 means the service is busy, anything else is a refusal.
        try
        {
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var url = LotwReport.QueryUrl(s.LotwUsername, s.LotwPassword, false, today);
            var http = this.http.CreateClient();
            // A short timeout keeps the login probe responsive, unlike the five-minute limit used
            // for full transfers.
            http.Timeout = TimeSpan.FromSeconds(20);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");
            using var resp = await http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var code = (int)resp.StatusCode;
            if (code == 503) return ProbeFail("lotw", "probe.lotw.busy", code);
            // An empty reply or an ADIF reply both prove that the credentials were accepted,
            // whatever the status code.
            if (LotwReport.IsEmpty(body) || LotwReport.IsAdif(body))
                return ProbeOk("lotw", "probe.lotw.ok");
            return code >= 400
                ? ProbeFail("lotw", "probe.lotw.rejected", code)
                : ProbeFail("lotw", "probe.lotw.rejected", code);
        }
        catch (Exception e)
        {
            return new { ok = false, source = "lotw", code = "probe.lotw.talk", reason = e.Message };
        }
    }
}
