/*
 * Downloads LoTW reports and pulls from and pushes to QRZ, eQSL and Club Log for one station's
 * settings. The per-service sync methods run a pull, a push or both depending on the pass. Each
 * returns an anonymous result object whose success, counts and reason fields the caller reads.
 * Pushes select only QSOs that have no qualifying confirmation row for that channel and export
 * them as ADIF. After an accepted upload they write per-channel QsoConfirmation rows, so a later
 * push skips them.
 */
using System.Net.Http;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Data.HotPath;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Host.Services;

public sealed partial class SyncCoordinator
{
    /// <summary>
    /// Fetches the whole range first and halves it only if that fetch fails and the range spans
    /// more than 31 days. For example, Jan 1 to Mar 31 of a non-leap year is 89 days apart, so mid
    /// is Jan 1 plus 44 days, Feb 14. The halves become Jan 1 to Feb 14 and Feb 15 to Mar 31, and
    /// each half recurses the same way.
    /// </summary>
    private async Task<(bool ok, string adif, string reason)> DownloadLotwSlicedAsync(
        Core.Settings.StationSettings s, bool qsls, string since, DateOnly from, DateOnly to,
        IProgress<string>? progress, CancellationToken ct)
    {
        var direct = await FetchLotwAsync(s, qsls, since, from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"), progress, ct);
        // Ranges of 31 days or less are never split, so their failure is final.
        if (direct.ok || to.DayNumber - from.DayNumber <= 31) return direct;

        var mid = from.AddDays((to.DayNumber - from.DayNumber) / 2);
        progress?.Report($"LoTW · slice {from} … {mid}");
        var left = await DownloadLotwSlicedAsync(s, qsls, since, from, mid, progress, ct);
        // The left half must succeed before the right is requested, and the first failure's reason
        // is passed up unchanged.
        if (!left.ok) return left;
        progress?.Report($"LoTW · slice {mid.AddDays(1)} … {to}");
        var right = await DownloadLotwSlicedAsync(s, qsls, since, mid.AddDays(1), to, progress, ct);
        if (!right.ok) return right;
        // Both halves' ADIF bodies are merged into one report, so the caller sees a single
        // download.
        return (true, LotwReport.JoinAdif(new[] { left.adif, right.adif }), null);
    }

    private async Task<(bool ok, string adif, string reason)> FetchLotwAsync(
        Core.Settings.StationSettings s, bool qsls, string since, string qsoStart, string qsoEnd,
        IProgress<string>? progress, CancellationToken ct)
    {
        // This is SQLite's single writer. Close it BEFORE starting the
        // network request, not after: LoTW can spend most of a minute
        // generating a big "everything" report, and any import that runs
        // in the middle would otherwise be stuck waiting for HTTP.
        try { await db.Database.CloseConnectionAsync(); } catch { }

        // The report URL carries the credentials, the QSL-or-QSO mode, the since value and the QSO
        // date window.
        var url = LotwReport.QueryUrl(s.LotwUsername, s.LotwPassword, qsls, since, qsoStart, qsoEnd);
        var client = http.CreateClient();
        // The client timeout matches the per-attempt cancel below, so either one can end a slow
        // attempt after ten minutes.
        client.Timeout = TimeSpan.FromMinutes(10);
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");

        // Allows at most four attempts. Busy replies and timeouts wait attempt × 8 seconds, that
        // is 8, 16 and 24 seconds, before retrying, and the fourth failure returns a failure
        // reason.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            // The linked source combines the caller's token with a per-attempt deadline. The catch
            // below can then tell a timeout apart from the caller cancelling.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(TimeSpan.FromMinutes(10));
            try
            {
                using var resp = await client.GetAsync(url, attemptCts.Token);
                var body = await resp.Content.ReadAsStringAsync(attemptCts.Token);

                // A 502 or 503 from LoTW means the server is busy, so the request is retried
                // rather than treated as a bad report.
                if (resp.StatusCode is System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    if (attempt == 4) return (false, "", "lotw busy");
                    var wait = attempt * 8;
                    progress?.Report($"LoTW · busy, retry {attempt}/4 in {wait}s");
                    ActivityLog.Write("lotw", $"HTTP {(int)resp.StatusCode} busy retry {attempt}/4 wait {wait}s");
                    await Task.Delay(TimeSpan.FromSeconds(wait), ct);
                    continue;
                }

                // An empty report counts as success. It is returned as-is only when it still
                // parses as ADIF, otherwise as an empty string.
                if (LotwReport.IsEmpty(body))
                {
                    return LotwReport.IsAdif(body) ? (true, body, null) : (true, "", null);
                }
                if (!LotwReport.IsAdif(body))
                {
                    var trimmed = body.Trim();
                    // Only the first 120 characters of a non-ADIF reply, such as an error page, go
                    // into the activity log.
                    if (trimmed.Length > 120) trimmed = trimmed[..120];
                    ActivityLog.Write("lotw", $"HTTP {(int)resp.StatusCode} not an ADIF report: {trimmed}");
                    return (false, "", $"not an ADIF report (HTTP {(int)resp.StatusCode})");
                }
                return (true, body, null);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                ActivityLog.Write("lotw", $"timeout retry {attempt}/4");
                if (attempt == 4) return (false, "", "lotw timeout");
                await Task.Delay(TimeSpan.FromSeconds(attempt * 8), ct);
            }
        }
        return (false, "", "lotw busy");
    }

    /// <summary>
    /// Pulls changed QSL records from the QRZ logbook since a stored cursor, then pushes unsent
    /// QSOs, depending on the pass. With no logbook key the channel is bypassed entirely.
    /// </summary>
    private async Task<object> SyncQrzAsync(SyncPass pass, CancellationToken ct, Core.Settings.StationSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.QrzLogbookKey)) return Bypass(QrzPullCursor);
        int qrzImported = 0, qrzCreated = 0, qrzUpdated = 0;
        object? qrzUploaded = null;
        var qrzPlan = await logSync.ResolveAsync(ct);

        if (pass != SyncPass.Push)
        {
            // The cursor is a date in yyyy-MM-dd form, and it falls back to 1945-01-01 when none
            // is stored.
            var qrzSince = await ResolvePullSinceAsync(qrzPlan, QrzPullCursor, QrzPullCursor, "1945-01-01", "yyyy-MM-dd", ct);
            ActivityLog.Write(QrzPullCursor, $"FETCH MODSINCE {qrzSince}");
            var qrzBody = await ReadFormAsync("https://logbook.qrz.com/api", new Dictionary<string, string>
            {
                ["KEY"] = s.QrzLogbookKey,
                ["ACTION"] = "FETCH",
                ["OPTION"] = $"MODSINCE:{qrzSince}",
            }, ct);
            // A null reply from the form post ends the sync as failed before any cursor is written
            // or any push is tried.
            if (qrzBody == null) return new { success = false, channel = QrzPullCursor, reason = "empty" };

            var qrzAdif = ExtractAdif(qrzBody);
            if (qrzAdif == null)
            {
                // A reply without ADIF is a failure only when it looks like an auth failure.
                // Otherwise it means nothing changed, and the cursor is still advanced.
                if (QrzLooksLikeAuthFailure(qrzBody))
                {
                    return new { success = false, channel = QrzPullCursor, reason = qrzBody[..Math.Min(160, qrzBody.Length)] };
                }
                ActivityLog.Write(QrzPullCursor, "FETCH returned no ADIF — treating as nothing to import");
            }
            else
            {
                var c = await PullAdifAsync(qrzPlan, qrzAdif, QrzPullCursor, PullKind.QslDump, null, "", ct);
                // New rows are counted only when the current log is the primary one. Updates
                // always count, and imported is their sum.
                qrzCreated = qrzPlan.CurrentIsPrimary ? c.Created : 0;
                qrzUpdated = c.Updated;
                qrzImported = qrzCreated + qrzUpdated;
            }
            // The cursor is written to the primary log's path on both the empty and the ingest
            // branches. A successful empty fetch still moves it to today.
            await WriteCursorAtAsync(qrzPlan.Primary.Path, QrzPullCursor, DateTime.UtcNow.ToString("yyyy-MM-dd"), ct);
        }

        if (pass != SyncPass.Pull)
        {
            var o = await OrganizationQuery.RequireAsync(db.Organizations, ct);
            qrzUploaded = await PushQrzAsync(s, o.Id, ct);
        }
        // With no push result (a pull-only pass) the sync reports success. Otherwise success and
        // reason come from the push result's fields.
        bool qrzOk = qrzUploaded == null || ExtractOk(qrzUploaded!);
        string? qrzReason = qrzOk || qrzUploaded == null ? null : (ExtractString(qrzUploaded, "reason") ?? "QRZ push failed");
        return new
        {
            success = qrzOk,
            channel = QrzPullCursor,
            created = qrzCreated,
            updated = qrzUpdated,
            imported = qrzImported,
            uploaded = qrzUploaded,
            reason = qrzReason
        };
    }

    /// <summary>
    /// Pulls the eQSL inbox since a stored date and then pushes unsent QSOs, depending on the pass.
    /// Missing user or password bypasses the channel.
    /// </summary>
    private async Task<object> SyncEqslAsync(SyncPass pass, CancellationToken ct, Core.Settings.StationSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.EqslUser) || string.IsNullOrWhiteSpace(s.EqslPassword)) return Bypass("eqsl");
        // The organization is resolved up front because the push needs its id. A pull-only pass
        // still requires it to exist.
        var o = await OrganizationQuery.RequireAsync(db.Organizations, ct);
        var eqslPlan = await logSync.ResolveAsync(ct);

        int imported = 0, created = 0, updated = 0;
        object? eqslUploaded = null;
        if (pass != SyncPass.Push)
        {
            // eQSL takes a date only, so each pull re-reads a whole calendar day.
            var eqslSince = await ResolvePullSinceAsync(eqslPlan, EqslPullCursor, "eqsl", "19450101", "yyyyMMdd", ct);
            ActivityLog.Write("eqsl", $"inbox RcvdSince={eqslSince}");
            // Credentials and the optional QTH nickname are URL-escaped into the query string.
            var qs = $"UserName={Uri.EscapeDataString(s.EqslUser)}&Password={Uri.EscapeDataString(s.EqslPassword)}&RcvdSince={eqslSince}";
            if (!string.IsNullOrWhiteSpace(s.EqslQthNickname)) qs += $"&QTHNickname={Uri.EscapeDataString(s.EqslQthNickname)}";
            var client = http.CreateClient();
            client.Timeout = TimeSpan.FromMinutes(5);
            using var resp = await client.GetAsync("https://www.eQSL.cc/qslcard/DownloadInBox.cfm?" + qs, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // A body with no ADIF header end marker is not an inbox. An auth-like reply fails the
            // whole sync before the push, while anything else is logged and the push still runs.
            if (!body.Contains("<EOH>", StringComparison.OrdinalIgnoreCase))
            {
                if (EqslLooksLikeAuthFailure(body)) return new { success = false, channel = "eqsl", reason = "no ADIF inbox" };
                ActivityLog.Write("eqsl", "empty or non-ADIF inbox — treating as nothing to import");
            }
            else
            {
                var er = await PullAdifAsync(eqslPlan, body, "eqsl", PullKind.QslDump, null, "", ct);
                // As with QRZ, created counts only against the primary log, and imported is
                // created plus updated.
                created = eqslPlan.CurrentIsPrimary ? er.Created : 0;
                updated = er.Updated;
                imported = created + updated;
                // Record the date last asked about. Only after the download
                // and ingest completed, so a failure retries the same day
                // instead of skipping past it.
                await WriteCursorAtAsync(eqslPlan.Primary.Path, EqslPullCursor, DateTime.UtcNow.ToString("yyyyMMdd"), ct);
            }
        }
        // The push runs even when the pull found nothing to import.
        if (pass != SyncPass.Pull) eqslUploaded = await PushEqslAsync(s, o.Id, ct);
        bool eqslOk = eqslUploaded == null || ExtractOk(eqslUploaded!);
        string? eqslReason = eqslOk || eqslUploaded == null ? null : (ExtractString(eqslUploaded, "reason") ?? "eQSL push failed");
        return new
        {
            success = eqslOk,
            channel = "eqsl",
            created = created,
            updated = updated,
            imported = imported,
            uploaded = eqslUploaded,
            reason = eqslReason
        };
    }

    /// <summary>
    /// Uploads QSOs to QRZ in chunks of QrzInsertChunk. Only QSOs lacking a qrz confirmation that
    /// is uploaded, confirmed or verified are sent. Each accepted chunk is marked uploaded before
    /// the next chunk goes out, so an interrupted push resumes with the rest.
    /// </summary>
    private async Task<object> PushQrzAsync(Core.Settings.StationSettings s, Guid orgId, CancellationToken ct)
    {
        var ids = await db.Qsos.AsNoTracking()
            .Where(q => q.OrganizationId == orgId)
            .Where(q => !q.Confirmations.Any(c => c.Channel == "qrz" && (c.Status == "uploaded" || c.Status == "confirmed" || c.Status == "verified")))
            .Select(q => q.Id).ToListAsync(ct);
        // When nothing is pending, no request is made and the push reports success.
        if (ids.Count == 0) return new { success = true, uploaded = 0, total = 0 };

        var uploaded = 0;
        var chunks = 0;
        var errors = new List<string>();
        // With a chunk size of 100 and 250 ids, chunks start at 0, 100 and 200 and the last holds
        // 50. The pause between chunks follows only the first two.
        for (var i = 0; i < ids.Count; i += QrzInsertChunk)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = ids.Skip(i).Take(QrzInsertChunk).ToArray();
            var adi = await ingest.ExportAdifAsync(orgId, new QsoSearchQuery { Ids = chunk, Take = chunk.Length }, ct);
            // A chunk whose export has no ADIF header is skipped silently. It is not counted in
            // chunks, not reported as an error and not marked.
            if (string.IsNullOrWhiteSpace(adi) || !adi.Contains("<EOH>", StringComparison.OrdinalIgnoreCase)) continue;

            var body = await PostQrzInsertAsync(s.QrzLogbookKey, adi, ct);

            chunks++;
            // A null reply, which PostQrzInsertAsync returns on any exception, is recorded as an
            // error, and the loop moves on to the next chunk.
            if (body == null) { errors.Add($"chunk {chunks}: empty"); continue; }
            if (body.Contains("STATUS=FAIL", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("RESULT=FAIL", StringComparison.OrdinalIgnoreCase))
            {
                // A rate-limited failure gets one retry after ten seconds. If the retry itself
                // returns null, the earlier failure body is kept.
                if (IsRateLimited(body))
                {
                    await Task.Delay(10000, ct);
                    body = await PostQrzInsertAsync(s.QrzLogbookKey, adi, ct) ?? body;
                }
                // After the optional retry, any FAIL text still in the reply marks the chunk as
                // failed and leaves its QSOs unmarked.
                if (body.Contains("FAIL", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"chunk {chunks}: {body[..Math.Min(80, body.Length)]}");
                    continue;
                }
            }

            // A refused key (RESULT=AUTH) uploads nothing, as the pull already treats it: no chunk will take.
            if (QrzLooksLikeAuthFailure(body)) { errors.Add($"chunk {chunks}: QRZ refused the logbook key"); break; }

            // Only chunks that passed every check add to uploaded and get confirmation rows.
            uploaded += chunk.Length;
            await MarkQrzUploadedAsync(chunk, ct);
            if (i + QrzInsertChunk < ids.Count) await Task.Delay(QrzInsertDelayMs, ct);
        }
        // Success means no chunk produced an error, and the reason joins at most the first five
        // error messages.
        return new
        {
            success = errors.Count == 0,
            uploaded,
            total = ids.Count,
            chunks,
            reason = errors.Count == 0 ? null : string.Join("; ", errors.Take(5))
        };
    }

    /// <summary>
    /// Posts one ADIF chunk with the INSERT action. Any exception, including a cancellation, comes
    /// back as null for the caller to record.
    /// </summary>
    private async Task<string?> PostQrzInsertAsync(string key, string adi, CancellationToken ct)
    {
        try
        {
            return await ReadFormAsync("https://logbook.qrz.com/api", new Dictionary<string, string>
            {
                ["KEY"] = key,
                ["ACTION"] = "INSERT",
                ["ADIF"] = adi,
            }, ct);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Matches the reply text loosely: RATE and TOO MANY in any case, or the literal 429.
    /// </summary>
    private static bool IsRateLimited(string body) =>
        body.Contains("RATE", StringComparison.OrdinalIgnoreCase) ||
        body.Contains("429", StringComparison.Ordinal) ||
        body.Contains("TOO MANY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Upserts qrz confirmation rows for the given QSOs. Rows already confirmed or verified keep
    /// their status and SentAt, and all changes are saved in one SaveChanges call.
    /// </summary>
    private async Task MarkQrzUploadedAsync(IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        // Record that a record was uploaded without downgrading anything else.
        var existing = await db.QsoConfirmations
            .Where(c => ids.Contains(c.QsoId) && c.Channel == "qrz")
            .ToListAsync(ct);
        // QSOs that already have a qrz row are remembered so that only the others get a new row.
        var known = existing.Select(c => c.QsoId).ToHashSet();
        foreach (var c in existing)
        {
            if (c.Status is not ("confirmed" or "verified"))
            {
                c.Status = "uploaded";
                c.SentAt = DateTimeOffset.UtcNow;
            }
        }
        foreach (var id in ids.Where(id => !known.Contains(id)))
        {
            db.QsoConfirmations.Add(new QsoConfirmation
            {
                QsoId = id,
                Channel = "qrz",
                Status = "uploaded",
                SentAt = DateTimeOffset.UtcNow,
            });
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Lists the organization's QSO ids that have no row for this channel whose status is in
    /// SentStatuses.
    /// </summary>
    private async Task<List<Guid>> UnsentQsoIdsAsync(Guid orgId, string channel, CancellationToken ct)
        => await db.Qsos.AsNoTracking()
            .Where(q => q.OrganizationId == orgId)
            .Where(q => !q.Confirmations.Any(c => c.Channel == channel && SentStatuses.Contains(c.Status)))
            .Select(q => q.Id).ToListAsync(ct);

    private Task MarkChannelUploadedAsync(IReadOnlyList<Guid> ids, string channel, CancellationToken ct)
        => MarkChannelAsync(ids, channel, "uploaded", ct);

    private Task MarkChannelQueuedAsync(IReadOnlyList<Guid> ids, string channel, CancellationToken ct)
        => MarkChannelAsync(ids, channel, "queued", ct);

    /// <summary>
    /// Sets a channel status on the given QSOs, creating rows that are missing, and saves once. An
    /// empty id list returns without touching the database.
    /// </summary>
    private async Task MarkChannelAsync(IReadOnlyList<Guid> ids, string channel, string status, CancellationToken ct)
    {
        if (ids.Count == 0) return;
        var existing = await db.QsoConfirmations
            .Where(c => ids.Contains(c.QsoId) && c.Channel == channel)
            .ToListAsync(ct);
        // Ids with an existing row for this channel are updated in place, and every other id gets
        // a new row.
        var known = existing.Select(c => c.QsoId).ToHashSet();
        foreach (var c in existing)
        {
            // Never downgrade a confirmation that has already been returned.
            if (c.Status is "confirmed" or "verified") continue;

            // Queueing never downgrades a status that says an upload was
            // accepted; channels not yet uploaded still get marked queued.
            if (status == "queued" && c.Status is "uploaded" or "sent") continue;

            c.Status = status;
            c.SentAt = DateTimeOffset.UtcNow;
        }
        foreach (var id in ids.Where(id => !known.Contains(id)))
        {
            db.QsoConfirmations.Add(new QsoConfirmation
            {
                QsoId = id,
                Channel = channel,
                Status = status,
                SentAt = DateTimeOffset.UtcNow,
            });
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Uploads every pending QSO to Club Log in one multipart post and marks them uploaded only on
    /// a usable reply.
    /// </summary>
    private async Task<object> PushClublogAsync(Core.Settings.StationSettings s, Guid orgId, CancellationToken ct,
        string email, string callsign)
    {
        // Only records Club Log has not accepted. Never the whole logbook.
        var ids = await UnsentQsoIdsAsync(orgId, "clublog", ct);

        // Repair DXCC before exporting; re-read the pending list if anything changed.
        var repaired = await ingest.ReconcileDxccAsync(orgId, ct);
        // The DXCC repair can change which QSOs count as pending, so the list is read again after
        // it.
        if (repaired > 0)
        {
            ActivityLog.Write(ClublogPullCursor, $"dxcc reconcile n={repaired}");
            ids = await UnsentQsoIdsAsync(orgId, "clublog", ct);
        }

        if (ids.Count == 0)
        {
            ActivityLog.Write(ClublogPullCursor, "ok 0 uploaded (nothing pending)");
            return new { success = true, uploaded = 0, total = 0, reconciled = repaired };
        }

        // Take is set to the id count so the export includes every pending QSO.
        var adi = await ingest.ExportAdifAsync(orgId, new QsoSearchQuery { Ids = ids, Take = ids.Count }, ct);
        if (string.IsNullOrWhiteSpace(adi) || !adi.Contains("<EOH>", StringComparison.OrdinalIgnoreCase))
        {
            ActivityLog.Write(ClublogPullCursor, $"ok 0 uploaded (ADIF empty for pending={ids.Count})");
            return new { success = true, uploaded = 0, total = ids.Count };
        }

        try
        {
            var client = http.CreateClient();
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(email), "email");
            form.Add(new StringContent(s.ClublogPassword), "password");
            form.Add(new StringContent(callsign), "callsign");
            // The api field holds the value ClubLogApp.Resolve returns for the configured key, and
            // the log itself is sent as a file part named log.adi.
            form.Add(new StringContent(ClubLogApp.Resolve(s.ClublogApiKey)), "api");
            form.Add(new StringContent(adi), "file", "log.adi");
            using var resp = await client.PostAsync("https://clublog.org/putlogs.php", form, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // A reply counts as accepted when the status is a success, the body is not blank and
            // it does not look like an HTML page.
            var looksUseful = resp.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body) &&
                              !body.Contains("<html", StringComparison.OrdinalIgnoreCase);
            // Only a positive acknowledgement marks the rows as uploaded.
            if (looksUseful)
            {
                await MarkChannelUploadedAsync(ids, "clublog", ct);
                ActivityLog.Write(ClublogPullCursor, $"up {ids.Count}");
            }
            else
            {
                var reason = body.Length > 80 ? body[..80] : body;
                ActivityLog.Write(ClublogPullCursor, $"FAIL HTTP {(int)resp.StatusCode} {reason}");
            }
            return new
            {
                success = looksUseful,
                uploaded = looksUseful ? ids.Count : 0,
                total = ids.Count,
                httpStatus = (int)resp.StatusCode,
                body = body[..Math.Min(160, body.Length)],
                reason = looksUseful ? null : $"HTTP {(int)resp.StatusCode} putlogs.php"
            };
        }
        catch (Exception ex)
        {
            ActivityLog.Write(ClublogPullCursor, $"FAIL {ex.Message}");
            return new { success = false, uploaded = 0, total = ids.Count, reason = ex.Message };
        }
    }

    /// <summary>
    /// Uploads every pending eQSL QSO in one form post. Rows are marked uploaded only when the HTTP
    /// status succeeds and EqslImportSucceeded accepts the body.
    /// </summary>
    private async Task<object> PushEqslAsync(Core.Settings.StationSettings s, Guid orgId, CancellationToken ct)
    {
        var ids = await UnsentQsoIdsAsync(orgId, "eqsl", ct);
        if (ids.Count == 0) return new { success = true, uploaded = 0, total = 0 };

        var adi = await ingest.ExportAdifAsync(orgId, new QsoSearchQuery { Ids = ids, Take = ids.Count }, ct);
        // An export with no ADIF header is reported as success with nothing uploaded, so the
        // pending QSOs stay unmarked.
        if (string.IsNullOrWhiteSpace(adi) || !adi.Contains("<EOH>", StringComparison.OrdinalIgnoreCase))
            return new { success = true, uploaded = 0, total = ids.Count };

        try
        {
            var client = http.CreateClient();
            client.Timeout = TimeSpan.FromMinutes(2);
            var form = new Dictionary<string, string>
            {
                ["EQSL_USER"] = s.EqslUser,
                ["EQSL_PSWD"] = s.EqslPassword,
                ["ADIFData"] = adi
            };
            // The QTH nickname is sent only when configured, matching what the inbox download
            // does.
            if (!string.IsNullOrWhiteSpace(s.EqslQthNickname)) form["QTHNickname"] = s.EqslQthNickname;
            using var resp = await client.PostAsync("https://www.eQSL.cc/qslcard/ImportADIF.cfm", new FormUrlEncodedContent(form), ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var ok = resp.IsSuccessStatusCode && EqslImportSucceeded(body);
            if (ok) await MarkChannelUploadedAsync(ids, "eqsl", ct);
            return new { success = ok, uploaded = ok ? ids.Count : 0, total = ids.Count, body = body[..Math.Min(160, body.Length)] };
        }
        catch (Exception ex) { return new { success = false, uploaded = 0, total = ids.Count, reason = ex.Message }; }
    }
}
