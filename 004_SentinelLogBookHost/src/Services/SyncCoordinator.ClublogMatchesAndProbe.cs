/*
 * Applies Club Log match results to stored contacts and runs per-channel connectivity probes.
 * ApplyClublogMatchesAsync loads candidate contacts for all matched callsigns in one query, pairs
 * each match with a contact in memory, then hands the resulting ids to MarkChannelConfirmedAsync
 * under ClublogPullCursor. RunProbeAsync picks a probe from the normalized channel name, and
 * RememberProbe records each result. ProbeClublogAsync sends one real matches query and turns the
 * HTTP outcome into a result object.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using SentinelLogBook.Core.Radio;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Sync;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

public sealed partial class SyncCoordinator
{
    public async Task<int> ApplyClublogMatchesAsync(
        IReadOnlyList<SentinelLogBook.Core.Sync.ClubLogMatch> matches, CancellationToken ct)
    {
        // An empty list returns 0 before any database work, so nothing is confirmed.
        if (matches.Count == 0) return 0;
        // The callsigns are de-duplicated without regard to case, so a single query fetches every
        // candidate row instead of one query per match.
        var calls = matches.Select(m => m.Callsign).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var page = await db.Qsos.AsNoTracking()
            .Where(q => calls.Contains(q.ContactedCall))
            .Select(q => new { q.Id, q.ContactedCall, q.Band, q.Mode, q.Submode, q.StartUtc })
            .ToListAsync(ct);

        var ids = new List<Guid>();
        foreach (var match in matches)
        {
            // A row qualifies if its callsign matches ignoring case, its band matches when the
            // match gives one, and its mode identity token matches when the match gives a mode.
            // Its start must also lie within 15 minutes either side: a match at 12:14 hits a 12:00
            // contact, but one at 12:16 does not. The first qualifying row wins.
            var row = page.FirstOrDefault(q =>
                string.Equals(q.ContactedCall, match.Callsign, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(match.Band) || string.Equals(q.Band, match.Band, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(match.Mode) || Modes.IdentityToken(q.Mode, q.Submode)
                    .Equals(Modes.IdentityToken(match.Mode, null), StringComparison.OrdinalIgnoreCase))
                && (q.StartUtc - match.When).Duration() <= TimeSpan.FromMinutes(15));
            // Two matches can land on the same contact, so ids may hold repeats.
            if (row != null) ids.Add(row.Id);
        }

        // Repeats are dropped before marking, but the return value counts matched entries, repeats
        // included.
        await MarkChannelConfirmedAsync(ids.Distinct().ToArray(), ClublogPullCursor, ct);
        return ids.Count;
    }

    public async Task<object> RunProbeAsync(string channel, CancellationToken ct)
    {
        var st = await EffectiveSettingsAsync(ct);
        // A null channel becomes empty, and the name is trimmed and lowercased, so " LoTW "
        // selects lotw. Channels with missing credentials get Bypass without any network request.
        object result = (channel ?? "").Trim().ToLowerInvariant() switch
        {
            QrzPullCursor => await ProbeQrzAsync(st, ct),
            "eqsl" => string.IsNullOrWhiteSpace(st.EqslUser) || string.IsNullOrWhiteSpace(st.EqslPassword)
                ? Bypass("eqsl") : await ProbeEqslAsync(st, ct),
            "hamqth" => await ProbeHamqthAsync(st, ct),
            "lotw" => string.IsNullOrWhiteSpace(st.LotwUsername) || string.IsNullOrWhiteSpace(st.LotwPassword)
                ? Bypass("lotw") : await ProbeLotwAsync(st, ct),
            ClublogPullCursor => string.IsNullOrWhiteSpace(st.ClublogEmail) || string.IsNullOrWhiteSpace(st.ClublogPassword)
                ? Bypass(ClublogPullCursor)
                : !ClubLogLogin.TryResolve(st.ClublogEmail, st.ClublogPassword, st.ClublogCallsign, st.BootstrapCallsign,
                        out _, out _, out var badLoginCode)
                    ? new { ok = false, channel = ClublogPullCursor, detail = badLoginCode }
                    : await ProbeClublogAsync(st, ct),
            "hrdlog" => string.IsNullOrWhiteSpace(st.HrdlogCallsign) || string.IsNullOrWhiteSpace(st.HrdlogCode)
                ? Bypass("hrdlog") : new { ok = true, channel = "hrdlog", message = "upload code set" },
            "api" => new { ok = true, channel = "api", message = "1.5.74" },
            _ => new { ok = false, message = "unknown channel" },
        };
        // The result is stored under the raw channel string, not the normalized one.
        RememberProbe(channel ?? "", result);
        return result;
    }

    async Task<object> ProbeClublogAsync(StationSettings s, CancellationToken ct)
    {
        try
        {
            if (!ClubLogLogin.TryResolve(s.ClublogEmail, s.ClublogPassword, s.ClublogCallsign, s.BootstrapCallsign,
                    out var loginEmail, out var logbookCallsign, out var badLoginCode))
                return new { ok = false, channel = ClublogPullCursor, message = "probe.clublog.bad_key", detail = badLoginCode };
            // The query asks for matches from one UTC day ago onward.
            var fromDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-1));
            var url = ClubLogMatches.QueryUrl(loginEmail, s.ClublogPassword, logbookCallsign, ClubLogApp.Resolve(s.ClublogApiKey), fromDate);
            var http = this.http.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(20);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");
            using var resp = await http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var status = (int)resp.StatusCode;
            // The order matters: a 403 is a login rejection, and then any JSON array body counts
            // as success whatever the status. Only after that does 400–599 count as rejected, and
            // anything left is reported as bad_key with its status.
            if (status == StatusCodes.Status403Forbidden)
                return ProbeFail(ClublogPullCursor, "probe.clublog.login_rejected", status);
            if (ClubLogMatches.IsJsonArray(body))
                return ProbeOk(ClublogPullCursor, "probe.clublog.ok");
            if (status is >= StatusCodes.Status400BadRequest and < 600)
                return ProbeFail(ClublogPullCursor, "probe.clublog.rejected", status);
            return new { ok = false, channel = ClublogPullCursor, message = "probe.clublog.bad_key", status = status };
        }
        catch (Exception ex)
        {
            // Failures such as timeouts, cancellation and network errors all become
            // probe.clublog.talk carrying the exception message.
            return new { ok = false, channel = ClublogPullCursor, message = "probe.clublog.talk", detail = ex.Message };
        }
    }
}
