/*
 * Polls web spot sources in the background and keeps their latest data. PolledFeed holds the
 * shared loop: Start loads the cached document, then Repeat runs fetch-then-wait until cancelled,
 * and each good document is parsed by the subclass's Accept, stored in FieldCache under the feed's
 * key and announced through Updated. SummitFeedService raises one event per newly seen spot, and
 * PotaFeedService swaps in a fresh activator list. PskReporterService reuses Repeat for a
 * five-minute XML query merged with locally heard stations. PropagationService computes the short
 * and long great-circle arcs to a target.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace HamCommandCenter.Core;

/// <summary>
/// The pattern the polled spot feeds share: fetch a JSON document every interval, keep the last good
/// one in the cache and serve it when the network fails.
/// </summary>
public abstract class PolledFeed : IDisposable
{
    private readonly FieldCache _cache;
    private readonly string _cacheKey;
    /// <summary>
    /// Cancelled when Start runs again and on Dispose.
    /// </summary>
    private CancellationTokenSource? _loop;
    protected readonly HttpClient Http;

    protected PolledFeed(FieldCache cache, string cacheKey)
    {
        _cache = cache;
        _cacheKey = cacheKey;
        // Each request gives up after 20 seconds.
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    public event Action? Updated;
    public DateTimeOffset LastOk { get; private set; }
    public DateTimeOffset LastFail { get; private set; }

    protected abstract string Url { get; }
    protected abstract TimeSpan Interval { get; }

    /// <summary>Takes a fetched (or cached) document; false when it is not the feed's shape.</summary>
    protected abstract bool Accept(JsonElement root);

    public void Start()
    {
        // The cached document is loaded first so data shows before the first fetch; an empty cache
        // makes Load return false and changes nothing.
        Load(_cache.GetKv(_cacheKey, ""));
        // The interval is read through a lambda each round, so a changed interval applies after
        // the next fetch.
        _loop = Repeat(_loop, FetchAsync, () => Interval);
    }

    /// <summary>Cancels the old loop and starts one that fetches, then waits the interval, until cancelled.</summary>
    internal static CancellationTokenSource Repeat(CancellationTokenSource? old, Func<CancellationToken, Task> fetch, Func<TimeSpan> interval)
    {
        // The old loop is only cancelled; its task ends at its next delay or at a fetch that
        // honours the token.
        old?.Cancel();
        var loop = new CancellationTokenSource();
        var ct = loop.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // The fetch comes before the first delay, so the first request goes out at once.
                await fetch(ct).ConfigureAwait(false);
                // A cancel during the delay ends the loop at once; a cancel during a fetch ends it
                // when the while test runs next.
                try { await Task.Delay(interval(), ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            }
        });
        return loop;
    }

    private async Task FetchAsync(CancellationToken ct)
    {
        try
        {
            // The document is checked by Load before caching, so a malformed reply never replaces
            // the last good one.
            var json = await Http.GetStringAsync(Url, ct).ConfigureAwait(false);
            // Throwing routes a wrong-shaped document into the failure branch, so it stamps
            // LastFail.
            if (!Load(json)) throw new InvalidOperationException("unexpected feed document");
            _cache.SetKv(_cacheKey, json);
            LastOk = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch { LastFail = DateTimeOffset.UtcNow; }
        // Raised after both success and failure, so listeners can compare LastOk with LastFail.
        Updated?.Invoke();
    }

    private bool Load(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            // The document is disposed once Accept returns, so Accept must copy out what it needs.
            using var doc = JsonDocument.Parse(json);
            return Accept(doc.RootElement);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// The first listed name present as a string or number wins; null, object or array values fall
    /// through to the next name, and no match gives "".
    /// </summary>
    protected static string Str(JsonElement el, params string[] names)
    {
        foreach (var n in names)
            if (el.TryGetProperty(n, out var p))
            {
                if (p.ValueKind == JsonValueKind.String) return p.GetString() ?? "";
                // A number comes back as its JSON text, e.g. 14074.5 gives "14074.5".
                if (p.ValueKind == JsonValueKind.Number) return p.ToString();
            }
        return "";
    }

    protected static double Num(JsonElement el, params string[] names) =>
        double.TryParse(Str(el, names), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

    protected static DateTimeOffset Time(JsonElement el, params string[] names) =>
        DateTimeOffset.TryParse(Str(el, names), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t : DateTimeOffset.UtcNow;

    public virtual void Dispose()
    {
        try { _loop?.Cancel(); } catch { }
        Http.Dispose();
    }
}

/// <summary>The official spot source, DX Summit: its spot list every DeskAdapt.SummitInterval, each spot
/// passed on as it is first seen.</summary>
public sealed class SummitFeedService(FieldCache cache) : PolledFeed(cache, "summit-spots.json")
{
    /// <summary>
    /// Ids of spots already announced; once past 5000 the set is cleared, after which spots still
    /// in the feed are announced again.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public event Action<Spot>? SpotReceived;

    /// <summary>Where the spots come from; AppInfo.OfficialSpotUrl unless the settings point elsewhere.</summary>
    public string SpotUrl { get; set; } = AppInfo.OfficialSpotUrl;

    protected override string Url => SpotUrl;
    protected override TimeSpan Interval => DeskAdapt.SummitInterval();

    protected override bool Accept(JsonElement root)
    {
        // A non-array document is not cached and counts as a failed fetch.
        if (root.ValueKind != JsonValueKind.Array) return false;
        foreach (var el in root.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var call = Str(el, "dx_call", "dxcall", "call").ToUpperInvariant();
            var khz = Num(el, "frequency", "freq");
            // Calls shorter than three characters and missing or non-positive frequencies are
            // skipped.
            if (call.Length < 3 || double.IsNaN(khz) || khz <= 0) continue;
            khz = Geo.NormalizeToKhz(khz);
            var utc = Time(el, "time", "timestamp");
            var comment = Str(el, "info", "comment");
            var mode = Geo.InferSpotMode(comment, Str(el, "mode"), SpotMerge.OfficialSource, khz);
            var band = Geo.BandName(khz);
            var id = Str(el, "id");
            // The feed's id is the key when present; otherwise call, kHz and round-trip time, e.g.
            // "K1ABC|14074|" followed by the time.
            if (!_seen.Add(id.Length > 0 ? id : $"{call}|{khz}|{utc:O}")) continue;
            SpotReceived?.Invoke(new Spot
            {
                Key = SpotMerge.CanonicalKey(call, band, mode), Callsign = call, AsSpotted = call, FrequencyKhz = khz,
                Spotter = Str(el, "de_call", "decall", "spotter").ToUpperInvariant(), Band = band, Mode = mode,
                Utc = utc, Comment = comment, Source = SpotMerge.OfficialSource,
            });
        }
        // Cleared after the whole batch, so spots in the same document are never announced twice.
        if (_seen.Count > 5000) _seen.Clear();
        return true;
    }
}

/// <summary>POTA activators on the air, from the POTA spot list.</summary>
public sealed class PotaFeedService(FieldCache cache) : PolledFeed(cache, "pota-activators.json")
{
    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole on each fetch, so a reader never sees a half-built list.
    /// </summary>
    private IReadOnlyList<PotaActivatorSpot> _spots = [];

    public string SpotUrl { get; set; } = "https://api.pota.app/spot/activator";

    public IReadOnlyList<PotaActivatorSpot> Spots { get { lock (_gate) return _spots; } }

    protected override string Url => SpotUrl;
    protected override TimeSpan Interval => DeskAdapt.PotaInterval();

    protected override bool Accept(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Array) return false;
        var list = new List<PotaActivatorSpot>();
        foreach (var el in root.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var call = Str(el, "activator", "call").ToUpperInvariant();
            if (call.Length < 3) continue;
            // A missing frequency or count becomes 0, while missing latitude and longitude stay
            // NaN.
            var khz = Num(el, "frequency");
            list.Add(new PotaActivatorSpot
            {
                Call = call, Park = Str(el, "reference"), ParkName = Str(el, "name", "parkName"), Location = Str(el, "locationDesc"),
                FrequencyKhz = double.IsNaN(khz) ? 0 : Geo.NormalizeToKhz(khz), Mode = Str(el, "mode").ToUpperInvariant(),
                Op = Str(el, "comments"), Spotter = Str(el, "spotter").ToUpperInvariant(), Grid = Str(el, "grid6", "grid4").ToUpperInvariant(),
                Utc = Time(el, "spotTime"), Source = Str(el, "source"), Count = (int)(double.IsNaN(Num(el, "count")) ? 0 : Num(el, "count")),
                Latitude = Num(el, "latitude"), Longitude = Num(el, "longitude"),
            });
        }
        // Even an empty array replaces the list, so activators gone from the feed disappear.
        lock (_gate) _spots = list;
        return true;
    }
}

/// <summary>
/// PSK Reporter: who heard the station in the last hour (the retrieve query for reports of our call),
/// plus the stations this station itself heard (RememberHeard).
/// </summary>
public sealed class PskReporterService : IDisposable
{
    private readonly object _gate = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Keyed by trimmed, upper-cased call, so a newer decode of the same station replaces the older
    /// one.
    /// </summary>
    private readonly Dictionary<string, PskLink> _heard = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _loop;
    private string _call = "";
    private LatLon _me;
    private PskState _state = new();

    public PskReporterService() => _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);

    public event Action? Updated;

    public string QueryUrl { get; set; } = "https://retrieve.pskreporter.info/query";

    public PskState State { get { lock (_gate) return _state; } }

    public void SetStation(string call, double lat, double lon)
    {
        // An empty call makes each fetch return without touching state.
        lock (_gate) { _call = (call ?? "").Trim().ToUpperInvariant(); _me = new LatLon(lat, lon); }
    }

    /// <summary>Notes a station this station decoded.</summary>
    public void RememberHeard(string call, string grid, long freqHz, int snr, string mode)
    {
        if (string.IsNullOrWhiteSpace(call)) return;
        var link = Link("iheard", call, grid, freqHz, snr, mode, DateTimeOffset.UtcNow);
        lock (_gate) _heard[call.Trim().ToUpperInvariant()] = link;
    }

    private PskLink Link(string role, string call, string grid, double freqHz, int snr, string mode, DateTimeOffset utc)
    {
        var link = new PskLink
        {
            Role = role, Call = call.Trim().ToUpperInvariant(), Grid = (grid ?? "").Trim().ToUpperInvariant(), FreqHz = freqHz,
            Khz = freqHz / 1000.0, Snr = snr, Utc = utc, Mode = (mode ?? "").ToUpperInvariant(), Band = Geo.BandName(freqHz / 1000.0),
        };
        // Position, distance and bearing are filled only when the grid resolves to a point;
        // otherwise they keep their defaults.
        if (Geo.MaidenheadToCenter(link.Grid) is { } at)
        {
            link.Lat = at.Lat;
            link.Lon = at.Lon;
            LatLon me;
            // The station's position is read under the lock, so a concurrent SetStation can't be
            // seen half-written.
            lock (_gate) me = _me;
            link.Km = Geo.HaversineKm(me, at);
            link.Az = Geo.InitialBearingDeg(me, at);
        }
        return link;
    }

    public void Start() => _loop = PolledFeed.Repeat(_loop, FetchAsync, () => TimeSpan.FromMinutes(5));

    private async Task FetchAsync(CancellationToken ct)
    {
        string call;
        lock (_gate) call = _call;
        // Without a call there is no query, no state change and no Updated event.
        if (call.Length == 0) return;
        try
        {
            // Asks for reports of our call over the last 3600 seconds; the call is URL-escaped.
            var xml = await _http.GetStringAsync($"{QueryUrl}?senderCallsign={Uri.EscapeDataString(call)}&flowStartSeconds=-3600&rronly=1", ct).ConfigureAwait(false);
            var links = new List<PskLink>();
            foreach (var r in XDocument.Parse(xml).Descendants("receptionReport"))
            {
                string A(string n) => (string?)r.Attribute(n) ?? "";
                // An unparsable frequency or SNR becomes 0, and a missing start time becomes now.
                var hz = double.TryParse(A("frequency"), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
                var at = long.TryParse(A("flowStartSeconds"), out var s) ? DateTimeOffset.FromUnixTimeSeconds(s) : DateTimeOffset.UtcNow;
                var link = Link("heardme", A("receiverCallsign"), A("receiverLocator"), hz, int.TryParse(A("sNR"), out var snr) ? snr : 0, A("mode"), at);
                link.Sender = A("senderCallsign");
                link.Receiver = A("receiverCallsign");
                link.SenderGrid = A("senderLocator");
                link.ReceiverGrid = A("receiverLocator");
                link.Dxcc = A("receiverDXCC");
                links.Add(link);
            }
            PskLink[] heard;
            // A snapshot of the heard list; the merged Links put the heardme reports first and the
            // iheard entries after.
            lock (_gate) heard = [.. _heard.Values];
            // Three reports from two receivers in one entity give RawReports 3, HeardMe 2 and
            // Entities 1.
            var state = new PskState
            {
                Status = "ok", Fetched = DateTimeOffset.UtcNow, Links = [.. links, .. heard], RawReports = links.Count,
                HeardMe = links.Select(l => l.Call).Distinct().Count(), IHeard = heard.Length,
                Entities = links.Select(l => l.Dxcc).Where(d => d.Length > 0).Distinct().Count(), Valid = true,
            };
            lock (_gate) _state = state;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            // On failure the previous links are kept, so the map keeps its last picture along with
            // the error text.
            lock (_gate) _state = new PskState { Status = "error: " + ex.Message, Fetched = DateTimeOffset.UtcNow, Links = _state.Links };
        }
        // Raised after both success and failure.
        Updated?.Invoke();
    }

    public void Dispose()
    {
        try { _loop?.Cancel(); } catch { }
        _http.Dispose();
    }
}

/// <summary>The great-circle paths from the station to the DX in focus: short path and long path.</summary>
public sealed class PropagationService : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Null means no paths; both path methods then return an empty list.
    /// </summary>
    private LatLon? _target;

    /// <summary>The station the map's paths point at; null clears them.</summary>
    public LatLon? Target
    {
        get { lock (_gate) return _target; }
        set { lock (_gate) _target = value; }
    }

    public IReadOnlyList<LatLon> ShortPath(LatLon from) =>
        Target is { } to ? Geo.GreatCircleArc(from, to) : [];

    /// <summary>The long way round: leaving opposite to the short path's bearing, over the rest of the circle.</summary>
    public IReadOnlyList<LatLon> LongPathArc(LatLon from, int steps = 64)
    {
        if (Target is not { } to) return [];
        // The long path leaves opposite the short bearing; 30° gives 210°, and 300° gives 120°.
        var bearing = (Geo.InitialBearingDeg(from, to) + 180) % 360;
        // Its length is the circumference minus the short-path distance; a 5000 km short path
        // leaves the circumference less 5000 km.
        var km = Geo.EarthCircumferenceKm() - Geo.HaversineKm(from, to);
        var points = new List<LatLon>(steps + 1);
        // There are steps + 1 points, 65 by default, evenly spaced from the start (i = 0) to the
        // full length.
        for (var i = 0; i <= steps; i++) points.Add(Geo.Destination(from, km * i / steps, bearing));
        return points;
    }

    /// <summary>
    /// Holds nothing to release.
    /// </summary>
    public void Dispose() { }
}
