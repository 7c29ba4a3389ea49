/*
 * Removes LoTW confirmations that could not have been real uploads, and runs one ClubLog sync
 * pass. The ClubLog pass checks credentials, then pulls. With no cursor and no stored
 * confirmations it fetches the whole ADIF log; otherwise it fetches only matches since the cursor
 * day. It then stamps today's UTC date as the new cursor and pushes unless the pass is pull-only.
 * The pull and push results are merged into one anonymous result object.
 */
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;

namespace SentinelLogBook.Host.Services;

public sealed partial class SyncCoordinator
{
    public async Task<int> PruneFalseUploadsAsync(System.Guid orgId,
        System.Threading.CancellationToken ct)
    {
        // The database does the org, channel, status and non-null SentAt filtering; the skew
        // comparison runs in memory after ToListAsync.
        var rows = await (from c in db.QsoConfirmations
                          join q in db.Qsos on c.QsoId equals q.Id
                          where q.OrganizationId == orgId
                                && c.Channel == "lotw"
                                && (c.Status == "uploaded" || c.Status == "sent")
                                && c.SentAt != null
                          select new { Conf = c, q.StartUtc, c.SentAt })
            .ToListAsync(ct);

        // A row is false when its QSO starts later than SentAt plus LotwFalseUploadSkew, so the
        // contact began after it was supposedly sent.
        var falseUploads = rows
            .Where(x => x.StartUtc > x.SentAt!.Value + LotwFalseUploadSkew)
            .Select(x => x.Conf)
            .ToList();
        // With nothing to remove, it returns 0 without calling SaveChangesAsync.
        if (falseUploads.Count == 0)
            return 0;

        db.QsoConfirmations.RemoveRange(falseUploads);
        await db.SaveChangesAsync(ct);
        return falseUploads.Count;
    }

    // ── ClubLog pull / push pass ───────────────────────────────────────────
    public async Task<object> SyncClublogAsync(StationSettings s, SyncPass pass,
        System.Threading.CancellationToken ct)
    {
        // A blank email or password bypasses the channel before any login resolution or HTTP call.
        if (string.IsNullOrWhiteSpace(s.ClublogEmail) || string.IsNullOrWhiteSpace(s.ClublogPassword))
            return Bypass(ClublogPullCursor);

        // A resolution failure is logged and returned as ok=false with the failure reason; no
        // request is sent.
        if (!ClubLogLogin.TryResolve(s.ClublogEmail, s.ClublogPassword, s.ClublogCallsign, s.BootstrapCallsign,
                out var email, out var callsign, out var failure))
        {
            ActivityLog.Write(ClublogPullCursor, "FAIL " + failure + " · stop (no HTTP)");
            return new { ok = false, channel = ClublogPullCursor, reason = failure };
        }

        var org = await OrganizationQuery.RequireAsync(db.Organizations, ct);
        var plan = await logSync.ResolveAsync(ct);
        var created = 0;
        var updated = 0;

        // Both Pull and the combined pass run the pull; only Push skips it.
        if (pass != SyncPass.Push)
        {
            var cursor = await ReadCursorAtAsync(plan.Primary.Path, ClublogPullCursor, ct);
            // The channel counts as seeded if the primary log has a non-blank cursor or already
            // holds confirmations for this channel.
            var seeded = !string.IsNullOrWhiteSpace(cursor)
                         || await ChannelHasConfirmationsAtAsync(plan.Primary.Path, ClublogPullCursor, ct);
            if (!seeded)
            {
                ActivityLog.Write(ClublogPullCursor, "pull whole log first");
                var adif = await ReadFormAsync("https://clublog.org/getadif.php",
                    ClubLogForm(email, s.ClublogPassword, callsign, s, null), ct);
                // A response without an ADIF header terminator is treated as a failure.
                if (adif == null || !adif.Contains("<EOH>", StringComparison.OrdinalIgnoreCase))
                    return new { ok = false, channel = ClublogPullCursor, reason = "no ADIF" };

                var counts = await PullAdifAsync(plan, adif, ClublogPullCursor, PullKind.QsoDump, null, "", ct);
                // Created rows count only when the current log is the primary one; updates always
                // count.
                created = plan.CurrentIsPrimary ? counts.Created : 0;
                updated = counts.Updated;
            }
            else
            {
                var since = ClubLogMatches.SinceDay(cursor);
                ActivityLog.Write(ClublogPullCursor, "matches since " + since.ToString("yyyy-MM-dd"));
                var url = ClubLogMatches.QueryUrl(email, s.ClublogPassword, callsign,
                    ClubLogApp.Resolve(s.ClublogApiKey), since);
                var json = await ReadGetAsync(url, ct);
                if (!ClubLogMatches.IsJsonArray(json))
                    return new { ok = false, channel = ClublogPullCursor, reason = "no matches JSON" };

                var matches = ClubLogMatches.Parse(json);
                updated = await ApplyClublogMatchesAsync(matches, ct);
            }

            // Every failure above returns early, so the cursor advances only after a successful
            // pull.
            await WriteCursorAtAsync(plan.Primary.Path, ClublogPullCursor,
                DateTime.UtcNow.ToString("yyyy-MM-dd"), ct);
        }

        object? push = pass == SyncPass.Pull
            ? null
            : await PushClublogAsync(s, org.Id, ct, email, callsign);
        // With no push, ok is true; otherwise the error comes from reason, then detail, then a
        // fixed fallback.
        var ok = push == null || ExtractOk(push);
        string? error = ok || push == null
            ? null
            : ExtractString(push, "reason") ?? ExtractString(push, "detail") ?? "push failed";

        return new { ok, channel = ClublogPullCursor, created, updated, push, error };
    }
}
