using System.Net;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;

namespace SentinelLogBook.Host.Services;

/// <summary>The small helpers the sync parts share: channel results, form posts and service replies.</summary>
public sealed partial class SyncCoordinator
{
    /// <summary>Confirmation statuses that mean the QSO already went out on a channel.</summary>
    private static readonly string[] SentStatuses = ["uploaded", "sent", "accepted", "confirmed", "verified"];

    /// <summary>How far a QSO may lie after the moment it was marked sent to LoTW before that mark is taken as false (clock skew).</summary>
    private static readonly TimeSpan LotwFalseUploadSkew = TimeSpan.FromMinutes(15);

    /// <summary>How long a QSO queued to LoTW waits for LoTW's report before it is sent again.</summary>
    private static readonly TimeSpan LotwQueueHold = TimeSpan.FromHours(6);

    /// <summary>A channel with no login set up: skipped, not failed.</summary>
    private static object Bypass(string channel) => new { ok = true, channel, bypass = true, reason = "not configured" };

    private static object ProbeOk(string channel, string message) => new { ok = true, channel, message };

    private static object ProbeFail(string channel, string message, int status) => new { ok = false, channel, message, status };

    private static string First(params string?[] values) =>
        values.Select(v => (v ?? "").Trim()).FirstOrDefault(v => v.Length > 0) ?? "";

    /// <summary>Posts a form and returns the reply's text; null for an empty reply.</summary>
    private async Task<string?> ReadFormAsync(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        var client = http.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(5);
        using var resp = await client.PostAsync(url, new FormUrlEncodedContent(form), ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(body) ? null : body;
    }

    /// <summary>GETs a URL and returns the reply's text ("" for an empty reply).</summary>
    private async Task<string> ReadGetAsync(string url, CancellationToken ct)
    {
        var client = http.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(5);
        return await client.GetStringAsync(url, ct);
    }

    /// <summary>The ADIF in a QRZ Logbook reply (RESULT=OK&amp;COUNT=n&amp;ADIF=...), HTML entities decoded; null when there is none.</summary>
    private static string? ExtractAdif(string body)
    {
        var at = body.IndexOf("ADIF=", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        var adif = WebUtility.HtmlDecode(body[(at + 5)..]);
        return adif.Contains('<') ? adif : null;
    }

    /// <summary>QRZ answers a bad or unknown logbook key with RESULT=AUTH or an invalid-key reason.</summary>
    private static bool QrzLooksLikeAuthFailure(string body) =>
        body.Contains("RESULT=AUTH", StringComparison.OrdinalIgnoreCase)
        || body.Contains("invalid api key", StringComparison.OrdinalIgnoreCase)
        || body.Contains("access denied", StringComparison.OrdinalIgnoreCase);

    /// <summary>eQSL answers a bad login with an error naming the username or password.</summary>
    private static bool EqslLooksLikeAuthFailure(string body) =>
        body.Contains("error", StringComparison.OrdinalIgnoreCase)
        && (body.Contains("password", StringComparison.OrdinalIgnoreCase) || body.Contains("username", StringComparison.OrdinalIgnoreCase));

    /// <summary>eQSL's import page reports "Result: n out of m records added" and names any failure "Error".</summary>
    private static bool EqslImportSucceeded(string body) =>
        body.Contains("Result:", StringComparison.OrdinalIgnoreCase)
        && !body.Contains("Error:", StringComparison.OrdinalIgnoreCase);

    /// <summary>The login form of Club Log's getadif.php, optionally from a start date on.</summary>
    private static Dictionary<string, string> ClubLogForm(string email, string password, string callsign, StationSettings s, DateOnly? from)
    {
        var form = new Dictionary<string, string>
        {
            ["email"] = email, ["password"] = password, ["call"] = callsign, ["api"] = ClubLogApp.Resolve(s.ClublogApiKey),
        };
        if (from is { } d)
        {
            form["startyear"] = d.Year.ToString();
            form["startmonth"] = d.Month.ToString();
            form["startday"] = d.Day.ToString();
        }
        return form;
    }

    /// <summary>Asks the QRZ Logbook for its STATUS with the logbook key.</summary>
    private async Task<object> ProbeQrzAsync(StationSettings s, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.QrzLogbookKey)) return Bypass(QrzPullCursor);
        try
        {
            var body = await ReadFormAsync("https://logbook.qrz.com/api",
                new Dictionary<string, string> { ["KEY"] = s.QrzLogbookKey, ["ACTION"] = "STATUS" }, ct) ?? "";
            if (body.Contains("RESULT=OK", StringComparison.OrdinalIgnoreCase)) return ProbeOk(QrzPullCursor, "probe.qrz.ok");
            return ProbeFail(QrzPullCursor, QrzLooksLikeAuthFailure(body) ? "probe.qrz.login_rejected" : "probe.qrz.rejected", 200);
        }
        catch (Exception ex)
        {
            return new { ok = false, channel = QrzPullCursor, message = "probe.qrz.talk", detail = ex.Message };
        }
    }

    /// <summary>Reads today's eQSL inbox: an ADIF or empty inbox shows the login works.</summary>
    private async Task<object> ProbeEqslAsync(StationSettings s, CancellationToken ct)
    {
        try
        {
            var qs = $"UserName={Uri.EscapeDataString(s.EqslUser)}&Password={Uri.EscapeDataString(s.EqslPassword)}&RcvdSince={DateTime.UtcNow:yyyyMMdd}";
            var body = await ReadGetAsync("https://www.eQSL.cc/qslcard/DownloadInBox.cfm?" + qs, ct);
            if (EqslLooksLikeAuthFailure(body)) return ProbeFail("eqsl", "probe.eqsl.login_rejected", 200);
            return ProbeOk("eqsl", "probe.eqsl.ok");
        }
        catch (Exception ex)
        {
            return new { ok = false, channel = "eqsl", message = "probe.eqsl.talk", detail = ex.Message };
        }
    }

    /// <summary>Logs in to HamQTH's XML service: a session id shows the login works.</summary>
    private async Task<object> ProbeHamqthAsync(StationSettings s, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.HamqthUsername) || string.IsNullOrWhiteSpace(s.HamqthPassword)) return Bypass("hamqth");
        try
        {
            var body = await ReadGetAsync(
                $"https://www.hamqth.com/xml.php?u={Uri.EscapeDataString(s.HamqthUsername)}&p={Uri.EscapeDataString(s.HamqthPassword)}", ct);
            return body.Contains("<session_id>", StringComparison.OrdinalIgnoreCase)
                ? ProbeOk("hamqth", "probe.hamqth.ok")
                : ProbeFail("hamqth", "probe.hamqth.login_rejected", 200);
        }
        catch (Exception ex)
        {
            return new { ok = false, channel = "hamqth", message = "probe.hamqth.talk", detail = ex.Message };
        }
    }

    /// <summary>QSOs marked sent to LoTW while their time still lay in the future were left out of the
    /// file; once their time has come they are queued again. Returns how many.</summary>
    private async Task<int> RequeueLotwDroppedAsFutureAsync(Guid orgId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var rows = await (from c in db.QsoConfirmations
                          join q in db.Qsos on c.QsoId equals q.Id
                          where q.OrganizationId == orgId && c.Channel == "lotw" && c.Status == "uploaded" && c.SentAt != null
                          select new { Conf = c, q.StartUtc, c.SentAt }).ToListAsync(ct);
        var dropped = rows.Where(x => x.StartUtc > x.SentAt!.Value + LotwFalseUploadSkew && x.StartUtc <= now).Select(x => x.Conf).ToList();
        foreach (var c in dropped)
        {
            c.Status = "queued";
            c.SentAt = null;
        }
        if (dropped.Count > 0) await db.SaveChangesAsync(ct);
        return dropped.Count;
    }

    /// <summary>Whether a certificate's callsign is the station call it will sign for.</summary>
    private static class IdentityBinding
    {
        public static bool MatchesConfigured(string? certificateCall, string configuredCall) =>
            configuredCall.Length > 0
            && string.Equals((certificateCall ?? "").Trim(), configuredCall.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
