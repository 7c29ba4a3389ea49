using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;
using CoreSettings = SentinelLogBook.Core.Settings;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// On-demand callbook lookup used at QSO save time.
///
/// QRZ.com first, then HamQTH if there are no QRZ credentials or no hit.
/// Only answers for the same station as the requested call are kept.
///
/// Results are written to the CallbookCache and reused for 14 days, so the
/// same call logged twice does not spend two queries.
/// </summary>
public sealed class CallbookLookup
{
    private readonly LogbookDbContext _db;
    private readonly SettingsStore _settings;
    private readonly IHttpClientFactory _http;
    private readonly IHttpContextAccessor? _httpCtx;
    private readonly StationDesk? _desk;
    private readonly UserSecretsService? _secrets;

    /// <summary>Chiave del sigillo: data in cui l'interrogazione è stata completata.</summary>
    public const string SealField = "APP_SENTINEL_CALLBOOK";

    public CallbookLookup(
        LogbookDbContext db,
        SettingsStore settings,
        IHttpClientFactory http,
        IHttpContextAccessor? httpCtx = null,
        StationDesk? desk = null,
        UserSecretsService? secrets = null)
    {
        _db = db;
        _settings = settings;
        _http = http;
        _httpCtx = httpCtx;
        _desk = desk;
        _secrets = secrets;
    }

    /// <summary>Operatore per le credenziali: quello della richiesta,
    /// altrimenti quello in background o quello della scrivania.</summary>
    private OperatorSession? Operator()
    {
        // A signed-in request takes priority over the background operator, and the background
        // operator takes priority over the desk.
        var http = _httpCtx?.HttpContext;
        if (http is not null)
        {
            var session = AccountAuth.Current(http);
            if (session is not null) return session;
        }
        return BackgroundOperator.Value ?? _desk?.Current;
    }

    private async Task<CoreSettings.StationSettings> EffectiveSettingsAsync(CancellationToken ct)
    {
        var s = _settings.Current;   // credenziali di sistema

        if (_secrets is not null)
        {
            var operatorSession = Operator();
            if (operatorSession is not null)
            {
                // When there is an operator, that operator's four callbook credentials replace the
                // system ones, even when they are blank. A blank here disables that provider for
                // the operator.
                var mine = await _secrets.GetSettingsAsync(operatorSession.UserId, ct)
                           ?? new UserPlatformSettings("auto", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", null, null, "", "", "", "", "");
                s.QrzUsername = mine.QrzUsername;
                s.QrzPassword = mine.QrzPassword;
                s.HamqthUsername = mine.HamqthUsername;
                s.HamqthPassword = mine.HamqthPassword;
            }
        }
        return s;
    }

    /// <summary>Sorgenti QSO interattive: loggate da un operatore in carne
    /// e ossa.</summary>
    public static bool IsInteractive(string? source)
        => InteractiveSources.Contains((source ?? "").Trim().ToLowerInvariant());

    private static readonly string[] InteractiveSources =
        { "api", "desk", "n1mm", "wavelog", "ios", "relay", "wsjtx" };

    public static readonly string[] Fillable =
    {
        "NAME", "QTH", "GRIDSQUARE", "STATE", "COUNTRY", "DXCC",
        "CQZ", "ITUZ", "IOTA", "CNTY", "ADDRESS", "EMAIL", "QSL_VIA",
        "LAT", "LON", "CONT",
    };

    /// <summary>
    /// Interrogazione completata: il QSO non resta a fare altre ricerche.
    /// </summary>
    public static bool IsSealed(IReadOnlyDictionary<string, string> fields)
        => HasValue(fields, SealField);

    /// <summary>Campi dati mancanti che una callbook può fornire.</summary>
    public static bool NeedsFill(IReadOnlyDictionary<string, string> fields)
        => Fillable.Any(k => !HasValue(fields, k));

    /// <summary>Registra l'interrogazione come completata.</summary>
    public static void Seal(Dictionary<string, string> fields)
        => fields[SealField] = DateTime.UtcNow.ToString("yyyy-MM-dd");

    public static bool HasValue(IReadOnlyDictionary<string, string> fields, string key)
        => fields.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v);

    /// <summary>
    /// Copia nei campi del QSO solo quello che il QSO non ha già dichiarato.
    /// Gli ADIF inviati restano come sono.
    /// </summary>
    public static int ApplyMissing(Dictionary<string, string> fields, IReadOnlyDictionary<string, string> incoming)
    {
        int n = 0;
        foreach (var (k, v) in incoming)
        {
            // Only Fillable keys are copied, matched case-insensitively. A value already present
            // in the QSO is never overwritten, and the return value counts the fields added.
            if (!Fillable.Contains(k, StringComparer.OrdinalIgnoreCase)) continue;
            if (HasValue(fields, k) || string.IsNullOrWhiteSpace(v)) continue;
            fields[k] = v.Trim();
            n++;
        }
        return n;
    }

    /// <summary>
    /// Riempie i campi mancanti del QSO da una callbook, una volta. Non fa
    /// nulla se il QSO ha già tutto, se non ci sono credenziali, o se la
    /// callbook non ha il dato.
    /// </summary>
    public async Task FillMissingAsync(Dictionary<string, string> fields, CancellationToken ct)
    {
        // A QSO is queried when at least one Fillable field is blank, not only when all of them
        // are.
        if (!fields.TryGetValue("CALL", out var call) || string.IsNullOrWhiteSpace(call)) return;
        if (!NeedsFill(fields))   return;  // nothing to fill, so no query

        var wanted = call.Trim().ToUpperInvariant();
        // The answer is cached, so the same call logged again costs no
        // further query.
        var hit = await LookupAsync(wanted, ct);
        if (hit.Count == 0) return;

        // Only fill from an answer that describes the same station as the
        // logged call.
        if (!hit.TryGetValue("call", out var got) || !AmateurCall.SameStation(wanted, got)) return;

        ApplyMissing(fields, ToAdif(hit));
    }

    /// <summary>
    /// Adatto al formato del diario: callbook lookups go to the QSO, keyed
    /// by ADIF name: name, QTH, grid, state, country, DXCC, zones, IOTA,
    /// county, address, email, QSL_VIA, coordinates and continent.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ToAdif(IReadOnlyDictionary<string, string> hit)
    {
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Put(m, "NAME", hit, "name");
        Put(m, "QTH", hit, "qth");
        Put(m, "GRIDSQUARE", hit, "grid");
        Put(m, "STATE", hit, "state");
        Put(m, "COUNTRY", hit, "country");
        Put(m, "DXCC", hit, "dxcc");
        Put(m, "CQZ", hit, "cqzone");
        Put(m, "ITUZ", hit, "ituzone");
        Put(m, "IOTA", hit, "iota");
        Put(m, "CNTY", hit, "county");
        Put(m, "ADDRESS", hit, "address");
        Put(m, "EMAIL", hit, "email");
        Put(m, "QSL_VIA", hit, "qslmgr");
        Put(m, "LAT", hit, "lat");
        Put(m, "LON", hit, "lon");
        Put(m, "CONT", hit, "continent");
        return m;
    }

    private static void Put(Dictionary<string, string> dest, string adif, IReadOnlyDictionary<string, string> hit, string key)
    {
        if (hit.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) dest[adif] = v.Trim();
    }

    /// <summary>Consulta le callbook, con cache. Forza se richiesto.</summary>
    public async Task<Dictionary<string,string>> LookupAsync(string callsign, CancellationToken ct, bool force = false)
    {
        // The call is trimmed and upper-cased before anything else, so both the cache key and the
        // queries use one spelling. For example, " k1abc " becomes "K1ABC". A blank call returns
        // an empty map without touching the cache or the network.
        var call = (callsign ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(call)) return new();

        // With force set, the cache read is skipped, but a new answer is still written back to the
        // cache further down.
        if (!force)
        {
            try
            {
                // Any failure reading the cache is swallowed, and the lookup goes on to the
                // callbooks as if nothing were cached.
                var hit = await ReadCacheAsync(call, ct);
                if (hit.Count > 0) return hit;
            }
            catch { /* the cache is an optimisation */ }
        }

        // QRZ needs both a username and a password. HamQTH is tried only when QRZ gave nothing,
        // and only a username is checked for it.
        var cfg = await EffectiveSettingsAsync(ct);

        var payload = new Dictionary<string, string>();

        if (!string.IsNullOrWhiteSpace(cfg.QrzUsername) && !string.IsNullOrWhiteSpace(cfg.QrzPassword))
            payload = await QrzAsync(call, cfg.QrzUsername, cfg.QrzPassword, ct);

        if (payload.Count == 0 && !string.IsNullOrWhiteSpace(cfg.HamqthUsername))
            payload = await HamqthAsync(call, cfg.HamqthUsername, cfg.HamqthPassword, ct);

        // Each provider already checks the returned call. This check repeats it on the final
        // payload before it can reach the cache.
        if (payload.Count > 0 && !ExactHit(call, payload))
            payload = new Dictionary<string, string>();

        if (payload.Count > 0)
        {
            try
            {
                // Cache rows are keyed by call and source, so a QRZ answer and a HamQTH answer for
                // one call are kept as separate rows. A store failure is swallowed, and the answer
                // is still returned.
                await StoreCacheAsync(call, payload.GetValueOrDefault("source") ?? "callbook", payload, ct);
            }
            catch { }
        }
        return payload;
    }

    private async Task<Dictionary<string, string>> ReadCacheAsync(string call, CancellationToken ct)
    {
        var cutoff = DateTimeOffset.UtcNow.AddDays(-14);
        // All rows for the call are loaded first. The 14-day cutoff and the choice of the newest
        // row are then applied in memory, so the freshest answer from either source is used.
        var cached = (await _db.CallbookCache
            .AsNoTracking()
            .Where(c => c.Callsign == call)
            .ToListAsync(ct))
            .Where(c => c.FetchedAt >= cutoff)
            .OrderByDescending(c => c.FetchedAt)
            .FirstOrDefault();

        if (cached?.Payload is null)
            return new Dictionary<string, string>();

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, obj) in cached.Payload)
        {
            if (obj is null) continue;

            // Payload values can come back as JsonElement rather than as strings. ToString gives
            // the element's text, and blank values are dropped.
            var value = obj is JsonElement elem
                ? elem.ToString()
                : obj.ToString();

            if (!string.IsNullOrWhiteSpace(value))
                result[key] = value!;
        }

        // A cached row whose stored call is not the same station as the requested call is ignored,
        // just as a live answer would be.
        if (!ExactHit(call, result))
            return new Dictionary<string, string>();

        return result;
    }

    /// <summary>QRZ/HamQTH prefix matching is not station identity. A lookup
    /// may serve its cache and parser only when the returned call is the same
    /// station as requested; otherwise K1ABC can manufacture grid/country data
    /// for unrelated K1ABCD.</summary>
    public static bool ExactHit(string requested, IReadOnlyDictionary<string,string> payload)
    {
        // An empty payload never counts as a hit. A payload with no "call" value compares the
        // requested call with itself, so it is accepted.
        if (payload.Count == 0) return false;
        return payload.TryGetValue("call", out var returned) && !string.IsNullOrWhiteSpace(returned)
            ? AmateurCall.SameStation(requested, returned)
            : AmateurCall.SameStation(requested, requested);
    }

    private async Task StoreCacheAsync(string call, string source, Dictionary<string,string> payload, CancellationToken ct)
    {
        var dict = payload.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.OrdinalIgnoreCase);
        // An existing row for the same call and source is overwritten, and its FetchedAt is reset
        // to now. This restarts its 14-day window.
        var existing = await _db.CallbookCache.FirstOrDefaultAsync(c => c.Callsign == call && c.Source == source, ct);
        if (existing is null)
            _db.CallbookCache.Add(new CallbookCache { Callsign = call, Source = source, Payload = dict });
        else
        {
            existing.Payload   = dict;
            existing.FetchedAt = DateTimeOffset.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    // ── QRZ.com XML API ───────────────────────────────────────────────────

    private string? _qrzSession;
    private DateTimeOffset _qrzSessionAt;

    private async Task<Dictionary<string,string>> QrzAsync(string call, string user, string password, CancellationToken ct)
    {
        try
        {
            var client = _http.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");

            var session = await QrzSessionAsync(client, user, password, ct);
            if (string.IsNullOrEmpty(session)) return new();

            var url = $"https://xmldata.qrz.com/xml/current/?s={Uri.EscapeDataString(session)}&callsign={Uri.EscapeDataString(call)}";
            var xml = await client.GetStringAsync(url, ct);

            // On an expired session, the cached key is cleared first. Without that,
            // QrzSessionAsync would hand back the same dead key. The query is retried only once.
            if (xml.Contains("Session Timeout", StringComparison.OrdinalIgnoreCase)
                || xml.Contains("Not logged in", StringComparison.OrdinalIgnoreCase))
            {
                _qrzSession = null;
                session = await QrzSessionAsync(client, user, password, ct);
                if (string.IsNullOrEmpty(session)) return new();
                xml = await client.GetStringAsync(
                    $"https://xmldata.qrz.com/xml/current/?s={Uri.EscapeDataString(session)}&callsign={Uri.EscapeDataString(call)}", ct);
            }

            // Callbook queries are not user actions: a pause after each one.
            await Task.Delay(250, ct);

            var raw = XmlMap(xml);
            // Fields are read only when the returned call is the same station. The cached "call"
            // is then stored as AmateurCall.Home of the returned value.
            if (!raw.TryGetValue("call", out var got) || !AmateurCall.SameStation(call, got)) return new();

            // The first and last names are joined with a space, skipping blanks. For example,
            // fname "John" and name "Smith" give "John Smith", and name alone gives "Smith".
            var name = string.Join(' ', new[] { raw.GetValueOrDefault("fname"), raw.GetValueOrDefault("name") }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            return new(StringComparer.OrdinalIgnoreCase)
            {
                ["source"]     = "qrz",
                ["call"]       = AmateurCall.Home(got),
                ["name"]       = name,
                ["qth"]        = First(raw, "addr2", "city"),
                ["grid"]       = raw.GetValueOrDefault("grid") ?? "",
                ["state"]      = raw.GetValueOrDefault("state") ?? "",
                ["country"]    = First(raw, "country", "land"),
                ["dxcc"]       = raw.GetValueOrDefault("dxcc") ?? "",
                ["cqzone"]     = raw.GetValueOrDefault("cqzone") ?? "",
                ["ituzone"]    = raw.GetValueOrDefault("ituzone") ?? "",
                ["iota"]       = raw.GetValueOrDefault("iota") ?? "",
                ["county"]     = raw.GetValueOrDefault("county") ?? "",
                ["address"]    = raw.GetValueOrDefault("addr1") ?? "",
                ["email"]      = raw.GetValueOrDefault("email") ?? "",
                ["qslmgr"]     = raw.GetValueOrDefault("qslmgr") ?? "",
                ["lat"]        = raw.GetValueOrDefault("lat") ?? "",
                ["lon"]        = raw.GetValueOrDefault("lon") ?? "",
                ["continent"]  = raw.GetValueOrDefault("continent") ?? "",
            };
        }
        catch
        {
            // Any failure, including timeouts and bad credentials, ends as an empty map.
            // LookupAsync treats that as "no hit" and falls back to HamQTH.
            return new();
        }
    }

    private async Task<Dictionary<string,string>> HamqthAsync(string call, string user, string? password, CancellationToken ct)
    {
        try
        {
            var client = _http.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SentinelLogBook/1.5.74");

            // HamQTH logs in again on every lookup, and no session is reused between calls.
            var login = await client.GetStringAsync(
                $"https://www.hamqth.com/xml.php?u={Uri.EscapeDataString(user)}&p={Uri.EscapeDataString(password!)}", ct);
            var session = XmlTag(login, "session_id");
            if (string.IsNullOrEmpty(session)) return new();

            var xml = await client.GetStringAsync(
                $"https://www.hamqth.com/xml.php?id={Uri.EscapeDataString(session)}&callsign={Uri.EscapeDataString(call)}&prg=SentinelLogBook", ct);
            var raw = XmlMap(xml);
            if (!raw.TryGetValue("callsign", out var got) || !AmateurCall.SameStation(call, got)) return new();

            return new(StringComparer.OrdinalIgnoreCase)
            {
                ["source"]  = "hamqth",
                ["call"]    = AmateurCall.Home(got),
                ["name"]    = raw.GetValueOrDefault("adr_name") ?? raw.GetValueOrDefault("nick") ?? "",
                ["qth"]     = raw.GetValueOrDefault("qth")     ?? "",
                ["grid"]    = raw.GetValueOrDefault("grid")    ?? "",
                ["country"] = raw.GetValueOrDefault("country") ?? "",
                ["cqzone"]  = raw.GetValueOrDefault("cq")      ?? "",
                ["ituzone"] = raw.GetValueOrDefault("itu")     ?? "",
                ["iota"]    = raw.GetValueOrDefault("iota")    ?? "",
            };
        }
        catch
        {
            return new();
        }
    }

    private async Task<string?> QrzSessionAsync(HttpClient client, string user, string password, CancellationToken ct)
    {
        // A QRZ session lasts hours by itself: logging in for every call
        // is both needless traffic and the fastest way to be throttled.
        if (!string.IsNullOrEmpty(_qrzSession) && DateTimeOffset.UtcNow - _qrzSessionAt < TimeSpan.FromMinutes(20))
            return _qrzSession;

        var url = $"https://xmldata.qrz.com/xml/current/?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(password)}&agent={Uri.EscapeDataString("SentinelLogBook/1.5.74")}";
        var key = XmlTag(await client.GetStringAsync(url, ct), "Key");
        if (string.IsNullOrEmpty(key)) return null;

        _qrzSession   = key;
        _qrzSessionAt = DateTimeOffset.UtcNow;
        return key;
    }

    /// <summary>
    /// This returns the first non-blank value among the keys in order. For example, "addr2" is used
    /// before "city", and "" is returned when none is set.
    /// </summary>
    private static string First(IReadOnlyDictionary<string, string> raw, params string[] keys)
    {
        foreach (var k in keys)
            if (raw.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        return "";
    }

    private static string XmlTag(string xml, string tag)
    {
        try
        {
            var root = XElement.Parse(xml);
            // The first matching element anywhere in the document wins, with names compared
            // case-insensitively. Malformed XML gives "".
            var el = root.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(tag, StringComparison.OrdinalIgnoreCase));
            return el?.Value.Trim() ?? "";
        }
        catch (System.Xml.XmlException) { return ""; }
    }

    private static Dictionary<string, string> XmlMap(string xml)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Every element is flattened by local name, and a later element with the same name
            // overwrites an earlier one. Malformed XML yields whatever had been read before the
            // parse failed, which is usually nothing.
            foreach (var el in XElement.Parse(xml).Descendants())
            {
                var value = (el.Value ?? "").Trim();
                if (value.Length == 0) continue;
                result[el.Name.LocalName] = value;
            }
        }
        catch (System.Xml.XmlException) { }
        return result;
    }
}
