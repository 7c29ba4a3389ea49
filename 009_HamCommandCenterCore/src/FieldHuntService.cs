/*
 * Keeps a list of SOTA activation spots refreshed in the background. Start loads the cached feed,
 * then LoopAsync fetches once and again after each delay until it is cancelled. FetchAsync
 * downloads from the first SpotUrls entry that answers with a non-blank body, turns each JSON
 * object into a FieldHuntSpot through Read, swaps the list under _gate and stores the raw text in
 * the FieldCache. On any failure it records LastFail and reloads the cached text when that holds
 * rows. Updated fires after every attempt, successful or not.
 */
using System.Globalization;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Live <b>SOTA spots</b> (SOTA data base) from <c>api-db2.sota.org.uk</c> with the legacy host as fallback;
/// the last good feed is cached and served when the network fails.
/// </summary>
public sealed class FieldHuntService : IDisposable
{
    /// <summary>
    /// One client serves every request; a request that exceeds the 20-second timeout throws, and
    /// DownloadAsync then moves on to the next URL.
    /// </summary>
    private readonly HttpClient _http;
    private readonly FieldCache _cache;
    /// <summary>
    /// Guards _sota and _fromCache together, so ServingCache never pairs a list from one source
    /// with the flag of the other.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The list is replaced as a whole and not changed after it is published, so callers can
    /// enumerate what Sota returns outside the lock.
    /// </summary>
    private IReadOnlyList<FieldHuntSpot> _sota = Array.Empty<FieldHuntSpot>();
    private CancellationTokenSource? _loop;

    public FieldHuntService(FieldCache cache)
    {
        _cache = cache;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("HamConsole/3.0.45 (amateur-radio; retrieve-query)");
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// May be raised on a thread-pool thread, because the awaits use ConfigureAwait(false).
    /// </summary>
    public event Action? Updated;

    public IReadOnlyList<FieldHuntSpot> Sota { get { lock (_gate) return _sota; } }
    public DateTimeOffset LastOk { get; private set; }
    public DateTimeOffset LastFail { get; private set; }
    private bool _fromCache;
    /// <summary>
    /// True only when the rows came from the cache and there is at least one of them.
    /// </summary>
    public bool ServingCache { get { lock (_gate) return _fromCache && _sota.Count > 0; } }

    public void Start()
    {
        // Loading the cache first gives readers rows before the first network response arrives.
        LoadCache();
        // An earlier loop stops after its current fetch or delay, so calling Start twice leaves
        // one active loop.
        _loop?.Cancel();
        _loop = new CancellationTokenSource();
        // The task is discarded; FetchAsync catches its own errors and the delay's cancellation is
        // caught, so no exception escapes it.
        _ = LoopAsync(_loop.Token);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // The first fetch runs at once, before any delay.
        await FetchAsync().ConfigureAwait(false);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The interval is asked for again on every pass.
                await Task.Delay(
                    DeskAdapt.FieldHuntInterval(null),
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            await FetchAsync().ConfigureAwait(false);
        }
    }

    private async Task FetchAsync()
    {
        try
        {
            string json = await DownloadAsync().ConfigureAwait(false);
            using JsonDocument doc = JsonDocument.Parse(json);
            // A root that is not an array throws into the catch below, which treats it like a
            // network failure.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("sota hunt: not array");
            var rows = new List<FieldHuntSpot>(64);
            foreach (JsonElement el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                FieldHuntSpot? h = Read(el);
                if (h is not null) rows.Add(h);
            }
            // Unlike LoadCache, an array that yields no rows still replaces the list, so an empty
            // live feed empties Sota.
            lock (_gate) { _sota = rows; _fromCache = false; }
            // A failing cache write does not undo the live rows or stop LastOk and Updated.
            try { _cache.SetKv("sota-hunt.json", json); } catch { /* ignore */ }
            LastOk = DateTimeOffset.UtcNow;
            Updated?.Invoke();
        }
        catch
        {
            LastFail = DateTimeOffset.UtcNow;
            LoadCache();
            Updated?.Invoke();
        }
    }

    /// <summary>The SOTA spot sources, tried in order; the settings may point them elsewhere.</summary>
    public string[] SpotUrls { get; set; } =
    {
        "https://api-db2.sota.org.uk/api/spots/-1/all/all",
        "https://api2.sota.org.uk/api/spots/-1/all/all",
    };

    private async Task<string> DownloadAsync()
    {
        // Taking the reference once keeps the loop on one array if the settings replace SpotUrls
        // during a download.
        string[] urls = SpotUrls;
        Exception? last = null;
        foreach (string url in urls)
        {
            try
            {
                using HttpResponseMessage resp = await _http.GetAsync(url).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A blank body is skipped like a failure; if every URL gives a blank body and none
                // throws, the final throw reports empty.
                if (!string.IsNullOrWhiteSpace(body)) return body;
            }
            catch (Exception e) { last = e; }
        }
        throw last ?? new InvalidOperationException("sota hunt: empty");
    }

    private void LoadCache()
    {
        try
        {
            string raw = _cache.GetKv("sota-hunt.json", "");
            if (string.IsNullOrWhiteSpace(raw)) return;
            using JsonDocument doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
            var rows = new List<FieldHuntSpot>();
            foreach (JsonElement el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                FieldHuntSpot? h = Read(el);
                if (h is not null) rows.Add(h);
            }
            // A missing, blank, unreadable or rowless cache leaves the current list and flag
            // untouched.
            if (rows.Count == 0) return;
            lock (_gate) { _sota = rows; _fromCache = true; }
        }
        catch { /* keep empty */ }
    }

    /// <summary>One SOTA activation spot → hunt row. SOTA only; needs a real ref code.</summary>
    private static FieldHuntSpot? Read(JsonElement el)
    {
        // Str takes the first listed name that is present as a string or a number, so alternative
        // field names are tried in order.
        string call = Str(el, "activatorCallsign", "callsign", "activator", "call").ToUpperInvariant();
        // A missing call yields "" and is dropped here, as is any call shorter than three
        // characters.
        if (call.Length < 3) return null;

        string refRaw = Str(el, "summitRef", "reference", "ref", "summitCode");
        string assoc = Str(el, "associationCode", "association");
        string summit = Str(el, "summit");
        // For example, association "G" and summit "LD-001" give "G/LD-001" when no ref field
        // exists.
        if (refRaw.Length == 0 && assoc.Length > 0 && summit.Length > 0)
            refRaw = assoc + "/" + summit;
        // Only refs that FieldRefs parses as kind SOTA survive, and the parsed id, not the raw
        // text, is stored in Ref.
        if (!FieldRefs.TryParse(refRaw, out string kind, out string id) || kind != "SOTA") return null;

        double khz = FreqKhz(el);
        DateTimeOffset at = Time(el, "timeStamp", "timestamp", "time", "utc");

        return new FieldHuntSpot
        {
            Program = "SOTA", Call = DxccAtlas.CanonicalCall(call), Ref = id,
            Name = Str(el, "summitDetails", "summitName", "name"),
            FrequencyKhz = khz,
            Mode = Str(el, "mode").ToUpperInvariant(),
            Note = Str(el, "comments", "comment"),
            Spotter = Str(el, "callsign", "spotter", "de").ToUpperInvariant(),
            Grid = Str(el, "grid", "locator").ToUpperInvariant(),
            Utc = at,
            Src = "SOTA",
            Lat = Num(el, "latitude", "lat"),
            Lon = Num(el, "longitude", "lon"),
        };
    }

    private static string Str(JsonElement el, params string[] names)
    {
        foreach (string n in names)
        {
            if (el.TryGetProperty(n, out JsonElement p))
            {
                if (p.ValueKind == JsonValueKind.String) return p.GetString() ?? "";
                // A number is returned as its JSON text, so 14062.5 gives "14062.5"; a null or
                // bool value moves on to the next name.
                if (p.ValueKind == JsonValueKind.Number) return p.ToString();
            }
        }
        return "";
    }

    /// <summary>
    /// NaN rather than zero marks a missing coordinate, so 0,0 stays a real position.
    /// </summary>
    private static double Num(JsonElement el, params string[] names)
        => double.TryParse(Str(el, names), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v
            : double.NaN;

    private static double FreqKhz(JsonElement el)
    {
        // A missing, unparseable, zero or negative frequency gives 0, and only positive values
        // reach Geo.NormalizeToKhz.
        if (!double.TryParse(Str(el, "frequency", "freq", "khz"), NumberStyles.Float, CultureInfo.InvariantCulture, out double f) || f <= 0d)
            return 0d;
        return Geo.NormalizeToKhz(f);
    }

    private static DateTimeOffset Time(JsonElement el, params string[] names)
    {
        string raw = Str(el, names);
        // Text without an offset is read as UTC, and the result is converted to UTC; missing or
        // unparseable text gives the current time.
        return DateTimeOffset.TryParse(
            raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset t) ? t : DateTimeOffset.UtcNow;
    }

    public void Dispose()
    {
        try { _loop?.Cancel(); } catch { /* ignore */ }
        _loop?.Dispose();
        _http.Dispose();
    }
}
