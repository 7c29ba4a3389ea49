/*
 * Sends single QSOs to Club Log and takes them back, each QSO given as a dictionary of ADIF
 * fields. Both public methods first build a Login: the station settings supply the defaults, which
 * are replaced by the current operator's own Club Log settings when an operator can be found.
 * ClubLogLogin then validates the result. An upload also records its outcome in the QSO's clublog
 * row of QsoConfirmations; a delete only reports whether it worked. Rejections come back as false,
 * while exceptions from the HTTP call or the save are not caught here.
 */
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Club Log's realtime interface: a QSO logged at the desk goes up as it is made (realtime.php) and a
/// deleted one is taken back (delete.php), with the requesting operator's Club Log login, else the
/// station's. Nothing is sent without an email, password and callsign.
/// </summary>
public sealed class ClubLogLiveSync
{
    private readonly IHttpClientFactory _http;
    private readonly SettingsStore _settings;
    private readonly LogbookDbContext _db;
    /// <summary>
    /// The last three dependencies may be null, because the constructor defaults them. Then
    /// Operator or the per-user lookup is skipped, and the station's login is used.
    /// </summary>
    private readonly IHttpContextAccessor? _httpCtx;
    private readonly StationDesk? _desk;
    private readonly UserSecretsService? _secrets;

    public ClubLogLiveSync(IHttpClientFactory http, SettingsStore settings, LogbookDbContext db,
        IHttpContextAccessor? httpCtx = null, StationDesk? desk = null, UserSecretsService? secrets = null)
    {
        _http = http;
        _settings = settings;
        _db = db;
        _httpCtx = httpCtx;
        _desk = desk;
        _secrets = secrets;
    }

    /// <summary>Uploads one new QSO; true when Club Log took it, and its clublog row is then marked uploaded.</summary>
    public async Task<bool> TryRealtimeUploadAsync(Guid orgId, Guid qsoId, IReadOnlyDictionary<string, string> fields, string source, CancellationToken ct)
    {
        // Only sources that ClubLogApi.UsesRealtime accepts are pushed. A missing or invalid login
        // also returns false before any request is made.
        if (!ClubLogApi.UsesRealtime(source) || await LoginAsync(fields, ct) is not { } login) return false;
        var form = login.Form();
        form["adif"] = AdifCodec.SerializeRecord(fields);
        using var resp = await _http.CreateClient().PostAsync(ClubLogApi.RealtimeUrl, new FormUrlEncodedContent(form), ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Success is judged from both the status code and the response body, not from the status
        // code alone.
        if (!ClubLogApi.IsRealtimeSuccess((int)resp.StatusCode, body))
        {
            ActivityLog.Write("clublog", $"realtime FAIL HTTP {(int)resp.StatusCode}");
            return false;
        }
        // Finds or creates the single clublog confirmation row. An existing confirmed or verified
        // status is kept, so an upload never lowers it. Any other status, including that of a new
        // row, becomes uploaded. SentAt is refreshed on every successful upload.
        var row = await _db.QsoConfirmations.FirstOrDefaultAsync(c => c.QsoId == qsoId && c.Channel == "clublog", ct);
        if (row is null) _db.QsoConfirmations.Add(row = new QsoConfirmation { QsoId = qsoId, Channel = "clublog" });
        if (row.Status is not ("confirmed" or "verified")) row.Status = "uploaded";
        row.SentAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        ActivityLog.Write("clublog", "realtime up 1");
        return true;
    }

    /// <summary>Deletes a QSO from the Club Log log by call, time and band; true when Club Log answers it is gone.</summary>
    public async Task<bool> TryDeleteRemoteAsync(Guid orgId, IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        if (await LoginAsync(fields, ct) is not { } login) return false;
        // Club Log identifies the QSO to delete by call, start time and band id, not by any local
        // id.
        var start = AdifCodec.ParseDateTime(Get(fields, "QSO_DATE"), Get(fields, "TIME_ON"));
        var band = ClubLogApi.BandId(Get(fields, "BAND"));
        // A QSO_DATE/TIME_ON that does not parse, a BAND with no Club Log band id, or an empty
        // CALL returns false without contacting Club Log.
        if (start is null || band is null || Get(fields, "CALL").Length == 0) return false;
        var form = login.Form();
        form["dxcall"] = Get(fields, "CALL").ToUpperInvariant();
        form["datetime"] = ClubLogApi.DeleteDateTime(start.Value);
        form["bandid"] = band;
        using var resp = await _http.CreateClient().PostAsync(ClubLogApi.DeleteUrl, new FormUrlEncodedContent(form), ct);
        var ok = ClubLogApi.IsDeleteSuccess((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
        ActivityLog.Write("clublog", ok ? "realtime delete 1" : $"realtime delete FAIL HTTP {(int)resp.StatusCode}");
        return ok;
    }

    /// <summary>
    /// Form builds a fresh dictionary on each call, so each request adds its own fields without
    /// touching the others.
    /// </summary>
    private sealed record Login(string Email, string Password, string Callsign, string ApiKey)
    {
        public Dictionary<string, string> Form() => new()
        {
            ["email"] = Email, ["password"] = Password, ["callsign"] = Callsign, ["api"] = ApiKey,
        };
    }

    private async Task<Login?> LoginAsync(IReadOnlyDictionary<string, string> fields, CancellationToken ct)
    {
        StationSettings s = _settings.Current;
        string email = s.ClublogEmail, password = s.ClublogPassword, call = s.ClublogCallsign, key = s.ClublogApiKey;
        // When an operator's settings are found, they replace all four station values together,
        // blanks included, rather than field by field.
        if (_secrets is not null && Operator() is { } op && await _secrets.GetSettingsAsync(op.UserId, ct) is { } account)
            (email, password, call, key) = (account.ClublogEmail, account.ClublogPassword, account.ClublogCallsign, account.ClublogApiKey);
        // TryResolve receives the login callsign and the QSO's STATION_CALLSIGN and yields the
        // email and callsign to send. False means nothing is sent.
        if (!ClubLogLogin.TryResolve(email, password, call, Get(fields, "STATION_CALLSIGN"), out var mail, out var callsign, out _))
            return null;
        return new Login(mail, password, callsign, ClubLogApp.Resolve(key));
    }

    /// <summary>
    /// Lookup order: the background operator set for non-request work, then the authenticated
    /// session of the current HTTP request, then the desk's current session.
    /// </summary>
    private OperatorSession? Operator() =>
        BackgroundOperator.Value
        ?? (_httpCtx?.HttpContext is { } ctx ? AccountAuth.Current(ctx) : null)
        ?? _desk?.Current;

    /// <summary>
    /// A missing key and a blank value both come back as an empty string.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> fields, string key) =>
        fields.TryGetValue(key, out var v) ? v.Trim() : "";
}
