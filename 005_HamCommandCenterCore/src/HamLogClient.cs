/*
 * Keeps a station's QSO log in step with a remote Sentinel log peer, while a local store answers
 * worked-before lookups and keeps saved QSOs when the peer is away. Start seeds the award memory
 * from the local store, then runs a background loop that calls RefreshAsync at intervals. Each
 * peer refresh probes /v1/status, adopts the peer's active log slug and flushes locally queued
 * QSOs. When the remote count is unchanged it takes a cheap path; otherwise it pulls the log list,
 * recent QSOs, LoTW and award state and rebuilds HamLogState. LogAsync writes each QSO locally
 * first under an idempotency key and then posts it, leaving it pending on failure. _logSlug,
 * _filterCall and _state are guarded by _gate, and Updated is raised after state or award memory
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core;

/// <summary>
/// Client for the Sentinel log peer. Renders snapshots, admits QSOs over REST,
/// and flushes a local pending queue when the peer returns; every push carries
/// an idempotency key.
/// </summary>

public sealed class HamLogClient : IDisposable, IDigiLogMemory
{
    /// <summary>
    /// Relative path of the peer's ADIF export, shared by the full-log fallback download,
    /// FetchExportAdifAsync and the filtered search in FindRecordsAsync.
    /// </summary>
    private const string ExportAdifPath = "/v1/qsos/export.adi";

    /// <summary>
    /// Local store that holds station QSO rows, the not-yet-pushed queue and key/value settings
    /// such as the persisted log slug; LocalBook and AwardMemory are built over this same instance.
    /// </summary>
    private readonly IBookStore _cache;
    private readonly LocalBook _book;

    /// <summary>
    /// Worked/award memory; it receives the same _gate object, so its lookups and this class's
    /// state share one lock.
    /// </summary>
    private readonly AwardMemory _awards;
    /// <summary>
    /// Owns the HTTP clients, endpoint, session and enabled flag; the private properties below read
    /// straight through to it.
    /// </summary>
    private readonly SentinelPeer _sentinel;
    /// <summary>
    /// Token source of the running refresh loop; Start cancels the previous one before creating a
    /// new one.
    /// </summary>
    private CancellationTokenSource? _loop;
    /// <summary>
    /// 0 or 1 flag switched with Interlocked so at most one background full pull runs at a time.
    /// </summary>
    private int _fullPullRunning;

    /// <summary>
    /// LogAsync returns this when the QSO is saved locally but not accepted by the peer; the row
    /// stays pending and is retried by the flush on a later refresh.
    /// </summary>
    public const string QueuedLocal = "queued";

    /// <summary>
    /// _http serves ordinary requests, _slowHttp serves the paged full pull and ADIF export, and
    /// _syncHttp serves the sync run request.
    /// </summary>
    private HttpClient _http => _sentinel.Http;
    private HttpClient _slowHttp => _sentinel.Slow;
    private HttpClient _syncHttp => _sentinel.Sync;
    private string _url => _sentinel.Url;
    private string _session => _sentinel.Session;
    private bool _peer => _sentinel.Enabled;

    /// <summary>
    /// Builds the local book and award memory over the given store, then restores the last chosen
    /// log slug from the store.
    /// </summary>
    public HamLogClient(IBookStore cache)
    {
        _cache = cache;
        _book  = new LocalBook(cache);
        // _gate is set by its field initializer before the constructor body runs, so it is already
        // a real object here even though it is declared further down.
        _awards = new AwardMemory(_gate, cache);
        // SentinelPeer reads the current slug under _gate through the first callback and can
        // switch the log through SetLogSlug, so a slug change made there resets the per-log memory
        // the same way as one made here.
        _sentinel = new SentinelPeer(_gate, () => { lock (_gate) return _logSlug; }, SetLogSlug);
        // Assigned straight to the field, not through SetLogSlug, so construction neither resets
        // memory nor raises Updated; a blank or "main" value leaves the slug empty.
        var persisted = cache.GetKv("worked.slots-slug", "");
        if (!IsUnsetLog(persisted)) _logSlug = persisted.Trim();
    }

    // Worked lookups (read-through cache — never block UI; snapshot refreshes in background).
    public bool HasSlot(string entity, string band, string mode) => _awards.HasSlot(entity, band, mode);
    public bool HasBand(string entity, string band) => _awards.HasBand(entity, band);
    public bool HasMode(string entity, string mode) => _awards.HasMode(entity, mode);
    public bool HasFieldRef(string reference) => _awards.HasFieldRef(reference);

    /// <summary>
    /// These per-call, grid, state, prefix, zone and confirmation lookups read the Digi memory,
    /// which is filled from full pulls and local seeds; they answer from memory only and send
    /// nothing.
    /// </summary>
    public bool HasCall(string call, string? band = null) => _awards.Digi.HasCall(call, band);
    public bool HasCallSlot(string call, string band, string mode) => _awards.Digi.HasCallSlot(call, band, mode);
    public bool HasGrid(string grid, string band, string mode) => _awards.Digi.HasGrid(grid, band, mode);
    public bool HasState(string state, string band) => _awards.Digi.HasState(state, band);
    public bool HasProvince(string province, string band) => _awards.Digi.HasProvince(province, band);
    public bool HasPrefix(string prefix, string band, string mode) => _awards.Digi.HasPrefix(prefix, band, mode);
    public bool HasZone(int zone, string band) => _awards.Digi.HasZone(zone, band);
    public bool HasContinent(string continent, string band) => _awards.Digi.HasContinent(continent, band);
    public bool HasEntityYear(string entity, int year) => _awards.Digi.HasEntityYear(entity, year);
    public bool IsLotw(string call) => _awards.Digi.IsLotw(call);
    public bool IsEqsl(string call) => _awards.Digi.IsEqsl(call);

    /// <summary>
    /// Explicit IDigiLogMemory members forward to the public ones, so both surfaces report the same
    /// readiness, counts and entity answers.
    /// </summary>
    bool IDigiLogMemory.Ready => DigiReady;
    int IDigiLogMemory.CallCount => DigiCallCount;
    bool IDigiLogMemory.HasEntity(string entity) => HasEntity(entity);

    /// <summary>True after at least one authenticated full pull (all QSOs for the log).</summary>
    public bool DigiReady => _awards.DigiReady;
    public int DigiCallCount => _awards.Digi.CallCount;
    public int DigiEntityCount => _awards.Digi.EntityCount;
    public bool EntitiesReady => _awards.EntitiesReady;
    public bool HasEntity(string entity) => _awards.HasEntity(entity);

    public int SlotCount => _awards.SlotCount;
    public bool MemoryReady => _awards.MemoryReady;
    public bool PeerEnabled => _sentinel.Enabled;

    /// <summary>
    /// Raised outside _gate after state or award memory changes; because the awaits use
    /// ConfigureAwait(false), handlers can run on a thread-pool thread.
    /// </summary>
    public event Action? Updated;
    /// <summary>
    /// Set to the current UTC time at the end of each refresh that reaches the peer successfully;
    /// LastFail is set in RefreshAsync's catch blocks.
    /// </summary>
    public DateTimeOffset LastOk { get; private set; }
    public DateTimeOffset LastFail { get; private set; }

    /// <summary>
    /// The lock only guards reading the reference; the cheap refresh path and ShowLocalNow change
    /// fields of this same object in place rather than replacing it.
    /// </summary>
    public HamLogState State { get { lock (_gate) return _state; } }
    public int LocalCount => _book.Count;

    /// <summary>
    /// Switch between a remote peer (Sentinel URL) and the local built-in engine.
    /// </summary>
    public void Configure(string url, string? user = null, string? password = null, bool peer = false)
    {
        var key = _sentinel.Configure(url, user, password, peer);
        lock (_gate)
        {
            // Local mode clears WasLive, so after a later switch to peer mode the first refresh
            // cannot take the unchanged-count shortcut and does a full refresh.
            if (!peer)
            {
                // Local engine mode. The sidecar needs no key; skip pointless auth.
                _awards.WasLive = false;
                _state = CloneState(_state, ok: false, LogText.T("log.localReady"), key);
                return;
            }
            // Peer mode keeps the previous Ok flag and shows a connecting text until the loop's
            // next RefreshAsync sets the real status.
            _state = CloneState(_state, _state.Ok, LogText.T("log.connecting"), key);
        }
    }

    (string url, string key) Endpoint() => _sentinel.Endpoint();
    bool HasAccount() => _sentinel.HasAccount();
    /// <summary>
    /// Whenever this returns true, the callers below return the key-rejected text or queue locally
    /// without sending a request.
    /// </summary>
    bool NeedsRemoteLogin(string url) => _sentinel.NeedsRemoteLogin(url);

    /// <summary>
    /// Guards _logSlug, _filterCall and _state and is shared with AwardMemory and SentinelPeer; no
    /// await happens while it is held, because C# forbids await inside lock.
    /// </summary>
    private readonly object _gate = new();


    /// <summary>
    /// Empty means no log chosen; SetLogSlug turns "main" and blanks into empty.
    /// </summary>
    private string _logSlug = "";      // multi-DB: which Sentinel log this station is on
    /// <summary>
    /// Uppercased callsign filter sent with the recent-QSO fetch; while it is non-empty every
    /// refresh takes the full path.
    /// </summary>
    private string _filterCall = "";
    private HamLogState _state = new();

    /// <summary>
    /// Returns the current slug under the lock, or empty when no log is chosen.
    /// </summary>
    public string LogSlug { get { lock (_gate) return _logSlug; } }

    /// <summary>Sentinel default DB is main — not a real callsign log slug.</summary>
    public static bool IsUnsetLog(string? slug)
    {
        var s = (slug ?? "").Trim();
        return s.Length == 0 || s.Equals("main", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalizes the slug and stores it under the lock, then resets per-log memory outside the
    /// lock because ResetLogMemory takes _gate itself and raises Updated.
    /// </summary>
    public void SetLogSlug(string slug, bool resetMemory = true)
    {
        slug = IsUnsetLog(slug) ? "" : slug.Trim();
        bool changed;
        bool awardsMismatch;
        lock (_gate)
        {
            // The comparison ignores case, so "FD" to "fd" does not count as a change.
            changed = !string.Equals(_logSlug, slug, StringComparison.OrdinalIgnoreCase);
            // The award memory carries the slug it was filled for; a non-empty slug that differs
            // from the new one means its contents belong to another log.
            awardsMismatch = _awards.Digi.Slug.Length > 0
                && !string.Equals(_awards.Digi.Slug, slug, StringComparison.OrdinalIgnoreCase);
            _logSlug = slug;
        }
        // Since && binds tighter than ||, a mismatch with the award memory's slug resets even when
        // resetMemory is false, while a plain slug change resets only when resetMemory is true.
        if (resetMemory && changed || awardsMismatch)
            ResetLogMemory();
    }

    /// <summary>Select a database — required before QSOs work (not the main/default DB).</summary>
    public async Task<string> SelectLogAsync(string slug)
    {
        slug = (slug ?? "").Trim();
        if (slug.Length == 0) return LogText.T("core.hamPickDb");
        var (url, key) = Endpoint();
        try
        {
            if (NeedsRemoteLogin(url)) return LogText.T("core.hamKeyRejected");
            using var resp = await SendAuthAsync(_http, HttpMethod.Post, url + "/v1/logs/" + Uri.EscapeDataString(slug) + "/select", key, slug).ConfigureAwait(false);
            // A 404 clears the local slug, refreshes and returns an empty string, so the caller
            // gets no error text and the state shows whatever log the peer reports.
            if (resp.StatusCode == HttpStatusCode.NotFound) { SetLogSlug(""); await RefreshAsync().ConfigureAwait(false); return ""; }
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Non-success bodies are echoed cut to 90 characters by Short, together with the
                // numeric status code.
                return LogText.T("core.hamHttpBody", (int)resp.StatusCode, Short(text));
            }
            // The slug is adopted only after the peer accepts the selection, and RefreshAsync runs
            // before returning, so the state already reflects the new log.
            SetLogSlug(slug);
            await RefreshAsync().ConfigureAwait(false);
            return "";
        }
        catch (HamLogKeyException keyStop) { return keyStop.Message; }
        catch (Exception ex) { return Offline(ex.Message); }
    }

    /// <summary>
    /// Finds a log by name or creates one, then selects it, and returns the slug and the selection
    /// status; kind defaults to "activity" and is lowercased.
    /// </summary>
    public async Task<(string slug, string status)> EnsureLogAsync(string name, string kind = "activity")
    {
        name = (name ?? "").Trim();
        kind = string.IsNullOrWhiteSpace(kind) ? "activity" : kind.Trim().ToLowerInvariant();
        if (name.Length == 0) return ("", LogText.T("core.hamPickDb"));
        var (url, key) = Endpoint();
        try
        {
            if (NeedsRemoteLogin(url)) return ("", LogText.T("core.hamKeyRejected"));
            // FetchLogsAsync never throws and returns a one-entry fallback list on failure, built
            // here with the current slug as both slug and name.
            var logs = await FetchLogsAsync(url, key, _logSlug, _logSlug, kind).ConfigureAwait(false);
            // With that fallback list, a match happens only when the requested name equals the
            // current slug or slugifies to it; otherwise the code goes on to create the log.
            var hit = FindLog(logs, name);
            if (hit != null)
            {
                // An existing log is selected, not created again, so calling this twice with the
                // same name reuses the first log.
                var st = await SelectLogAsync(hit.Slug).ConfigureAwait(false);
                return (hit.Slug, st);
            }
            var created = await CreateLogAsync(url, key, name, kind).ConfigureAwait(false);
            // A failed create returns its error text with an empty slug and skips selection.
            if (!created.ok) return ("", created.error);
            var selected = await SelectLogAsync(created.slug).ConfigureAwait(false);
            return (created.slug, selected);
        }
        catch (HamLogKeyException keyStop) { return ("", keyStop.Message); }
        catch (Exception ex) { return ("", Offline(ex.Message)); }
    }

    /// <summary>
    /// Exposes the export path so callers can build the same request URL this class uses.
    /// </summary>
    public static string ExportAdifRequestPath() => ExportAdifPath;
    public static bool LooksLikeAdif(string text) => AdifIo.LooksLikeAdif(text);
    public static int CountAdifQsos(string text) => AdifIo.CountAdifQsos(text);
    internal static List<Dictionary<string, string>> ParseAdifRecords(string text) => AdifIo.ParseAdifRecords(text);

    /// <summary>Local peer only — import ADIF on disk (no /v1/adif/import).</summary>
    public string ImportLocalAdif(string path)
    {
        if (!_book.TryImport(path, out var status)) return status;
        SeedLocalBook();
        ShowLocalNow();
        return status;
    }

    /// <summary>
    /// Lowercases, turns each run of characters outside a-z and 0-9 into one hyphen and trims
    /// hyphens; for example "Field Day #3!" becomes "field-day-3", and "Ñandú" becomes "and".
    /// </summary>
    public static string SlugifyLogName(string name)
    {
        var s = System.Text.RegularExpressions.Regex.Replace((name ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // Names longer than 48 characters are cut and trimmed again, so the cut cannot leave a
        // trailing hyphen.
        if (s.Length > 48) s = s[..48].Trim('-');
        // A name with no ASCII letters or digits, or a null name, yields "log".
        return string.IsNullOrEmpty(s) ? "log" : s;
    }

    /// <summary>
    /// A log whose display name matches exactly, ignoring case, wins at once; otherwise the first
    /// log whose slug equals the slugified name is returned, or null when neither matches.
    /// </summary>
    private static HamLogDb? FindLog(IEnumerable<HamLogDb> logs, string name)
    {
        var wantSlug = SlugifyLogName(name);
        HamLogDb? slugHit = null;
        foreach (var l in logs)
        {
            if (l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return l;
            if (slugHit == null && l.Slug.Equals(wantSlug, StringComparison.OrdinalIgnoreCase)) slugHit = l;
        }
        return slugHit;
    }

    /// <summary>
    /// Posts the name and kind as JSON and returns ok, slug and error; the slug is read from a
    /// nested "log" object when present, else from the root.
    /// </summary>
    private async Task<(bool ok, string slug, string error)> CreateLogAsync(string url, string key, string name, string kind)
    {
        var payload = JsonSerializer.Serialize(new { name, kind });
        using var resp = await SendAuthAsync(_http, HttpMethod.Post, url + "/v1/logs", key, null, req =>
        {
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        }).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return (false, "", LogText.T("core.hamHttpBody", (int)resp.StatusCode, Short(text)));
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var el = root.TryGetProperty("log", out var lg) ? lg : root;
            var slug = Str(el, "slug");
            // A success response without a slug falls back to the slugified name, so the later
            // select still has a value to send.
            if (slug.Length == 0) slug = SlugifyLogName(name);
            return (true, slug, "");
        }
        catch (JsonException)
        {
            return (false, "", LogText.T("core.hamHttpBody", (int)resp.StatusCode, Short(text)));
        }
    }

    public void SetFilter(string call)
    {
        // The filter is trimmed and uppercased, so "k1abc " is sent as "K1ABC".
        lock (_gate) { _filterCall = (call ?? "").Trim().ToUpperInvariant(); }
        // The refresh runs without being awaited, so SetFilter returns at once and the new filter
        // appears on the next Updated.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Seeding comes first so worked lookups answer before any network call; cancelling the
    /// previous token makes an earlier loop exit at its next delay.
    /// </summary>
    public void Start()
    {
        SeedLocalBook();
        _loop?.Cancel();
        _loop = new CancellationTokenSource();
        _ = LoopAsync(_loop.Token);
    }

    /// <summary>Worked-before lookup from the local database — instant, no network.</summary>
    internal void SeedLocalBook()
    {
        var cached = _cache.AllStationRows(0);
        if (cached.Count > 0) ApplySlots(cached, replace: true);
        else LoadLocalAdif();
        // Local engine: show the SQLite book now.
        if (!PeerEnabled) ShowLocalNow();
    }

    /// <summary>
    /// Refreshes once at once, then repeatedly; cancellation is seen only at the delay, so a
    /// refresh already running completes first.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        await SafeRefreshAsync().ConfigureAwait(false);
        while (!ct.IsCancellationRequested)
        {
            // Delay per pass: 8 s in local mode, 20 s while the peer is down, 2 s while a LoTW job
            // runs, otherwise 3 s; it is chosen under the lock from the current state.
            var delay = TimeSpan.FromSeconds(3);
            lock (_gate)
            {
                if (!_peer) delay = TimeSpan.FromSeconds(8);
                else if (!_state.Ok) delay = TimeSpan.FromSeconds(20);
                else if (string.Equals(_state.Lotw.JobState, "running", StringComparison.OrdinalIgnoreCase))
                    delay = TimeSpan.FromSeconds(2);
            }
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            await SafeRefreshAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// RefreshAsync catches peer errors itself; this catches what still escapes, such as store
    /// failures, so the loop keeps running.
    /// </summary>
    private async Task SafeRefreshAsync()
    {
        try { await RefreshAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            // Never let a crash inside the catch-up loop kill the app.
            var last = Environment.TickCount64;
            // Reports at most one fault per 60,000 ms of TickCount64; a fault 30 s after a
            // reported one is dropped, and one 61 s after is reported.
            if (last - _loopFaultAt < 60000) return; // throttle repeated faults
            _loopFaultAt = last;
            try { LoopFault?.Invoke(ex.ToString()); } catch { /* last resort */ }
        }
    }

    /// <summary>Optional diagnostics hook for unexpected sync loop faults.</summary>
    public Action<string>? LoopFault { get; set; }
    /// <summary>
    /// Tick count of the last reported loop fault, used only by the throttle above.
    /// </summary>
    private long _loopFaultAt;

    /// <summary>
    /// One full sync pass: it returns early in local mode or when a remote login is needed, and
    /// otherwise probes status, adopts the active log, flushes pending QSOs, then takes the cheap
    /// or the full path.
    /// </summary>
    public async Task RefreshAsync()
    {
        var (url, key) = Endpoint();
        string slug;
        string filter;
        // Slug and filter are copied under the lock so the rest of the pass works on one
        // consistent pair even if SetFilter or SetLogSlug run meanwhile.
        lock (_gate) { slug = _logSlug; filter = _filterCall; }
        if (!_peer)
        {
            // Local mode publishes the store snapshot and sends nothing.
            SetLocalEngine(url);
            return;
        }
        if (NeedsRemoteLogin(url))
        {
            SetDown(url, LogText.T("core.hamKeyRejected"));
            return;
        }
        try
        {
            // Any non-success status marks the peer down and ends the pass; 401 gets its own text,
            // other codes show the number.
            using var probe = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/status", key, null).ConfigureAwait(false);
            if (!probe.IsSuccessStatusCode)
            {
                SetDown(url, probe.StatusCode == HttpStatusCode.Unauthorized ? LogText.T("core.ham401") : LogText.T("core.hamHttp", (int)probe.StatusCode)); return;
            }
            // Later requests in this pass use the session held by the peer after the probe instead
            // of the key read at the start.
            lock (_gate) key = _session;

            // Status carries the active log; adopt that slug (and clear the per-log memory) right away.
            var statusText = await probe.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(statusText);
            var stRoot = doc.RootElement;
            // Missing count fields read as 0.
            var count = ReadStatusQsoCount(stRoot);
            var stationCs = Str(stRoot, "station_callsign", "stationCallsign");
            var stationOrg = Str(stRoot, "organization");

            var logName = LogText.T("log.defaultDb");
            var logKind = "general";
            // A "log" object in the status overrides the slug, name and kind; missing or empty
            // members keep the defaults or the current slug.
            if (stRoot.TryGetProperty("log", out var lgEl) && lgEl.ValueKind == JsonValueKind.Object)
            {
                var s = Str(lgEl, "slug");
                if (s.Length > 0) slug = s;
                var n = Str(lgEl, "name");
                if (n.Length > 0) logName = n;
                var k = Str(lgEl, "kind");
                if (k.Length > 0) logKind = k;
            }
            var logChanged = !string.Equals(slug, _logSlug, StringComparison.OrdinalIgnoreCase);
            // SetLogSlug resets the per-log memory on a change, so nothing from the previous log
            // is shown or merged into the new one.
            if (logChanged) SetLogSlug(slug);

            // Flush before the cheap-count bail so newly pushed (still offline) QSOs can drain.
            var flushed = await FlushStationPendingAsync(url, key).ConfigureAwait(false);

            // Cheap path: same count as at the last full pass, the previous pass was live, nothing
            // was flushed, the log did not change and no filter is set. Only LoTW is fetched, and
            // the existing state object is updated in place.
            if (count == _awards.LastQsoCount && _awards.WasLive && !flushed && !logChanged
                && string.IsNullOrEmpty(filter))
            {
                // The full pull check still runs here, so a store that is far behind the peer
                // catches up even while the count stays the same.
                MaybeScheduleFullPull(url, key, count);
                var lotwOnly = await FetchLotwAsync(url, key).ConfigureAwait(false);
                lock (_gate)
                {
                    LastOk = DateTimeOffset.UtcNow;
                    _state.Ok = true;
                    _state.Count = count;
                    _state.PendingOut = _cache.PendingStationCount();
                    _state.Lotw = lotwOnly;
                    _state.Station = stationCs;
                    _state.Org = stationOrg;
                    // Status text priority: a running LoTW job with its phase, then the syncing
                    // text while rows are pending, else "live".
                    _state.Status = lotwOnly.JobState == "running"
                        ? "LoTW " + (string.IsNullOrEmpty(lotwOnly.JobPhase) ? "running" : lotwOnly.JobPhase)
                        : _state.PendingOut > 0 ? LogText.T("log.syncing") : "live";
                    // The store's 80 newest rows are merged over the QSOs already shown, so rows
                    // saved since the last full pass appear without a fetch.
                    _state.Qsos = MergeQsoLists(_cache.RecentStationQsos(80), _state.Qsos);
                }
                Updated?.Invoke();
                return;
            }
            // Full path: fetch the log list, then prefer the entry flagged selected, else the
            // entry whose slug matches; a different slug from the list is adopted through
            // SetLogSlug.
            var logs = await FetchLogsAsync(url, key, slug, logName, logKind).ConfigureAwait(false);
            var selected = logs.FirstOrDefault(l => l.Selected)
                ?? logs.FirstOrDefault(l => string.Equals(l.Slug, slug, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                if (!string.Equals(selected.Slug, slug, StringComparison.OrdinalIgnoreCase))
                    SetLogSlug(selected.Slug);
                slug = selected.Slug;
                if (!string.IsNullOrWhiteSpace(selected.Name)) logName = selected.Name;
                if (!string.IsNullOrWhiteSpace(selected.Kind)) logKind = selected.Kind;
            }
            // The newest 80 peer rows, filtered by call when a filter is set, are written to the
            // store before being merged with the store's newest 80, so the list holds both pushed
            // and local rows.
            var freshRows = await FetchQsosAsync(url, key, filter, 80).ConfigureAwait(false);
            IngestRemote(freshRows);
            var freshQsos = MergeQsoLists(_cache.RecentStationQsos(80), freshRows);
            // Merging never shrinks the award memory; only full pulls and seeds replace it.
            MergeSlots(freshQsos);
            // Remembered so the next pass can compare counts and take the cheap path.
            _awards.LastQsoCount = count;

            var lotw = await FetchLotwAsync(url, key).ConfigureAwait(false);
            (int worked, int hnc, int needed) awards;
            // Award totals are reused until NextAwards, which FetchAwardsAsync sets 10 minutes
            // ahead, so the DXCC request runs at most about every 10 minutes while it succeeds.
            if (_awards.AwardsLoaded && DateTimeOffset.UtcNow < _awards.NextAwards)
                awards = (_state.Worked, _state.ConfirmedLotw, _state.Needed);
            else awards = await FetchAwardsAsync(url, key).ConfigureAwait(false);

            var stationCount = _cache.StationQsoCount();
            MaybeScheduleFullPull(url, key, count);

            var pending = _cache.PendingStationCount();
            // The state is replaced as a whole under the lock, so readers see either the old or
            // the new snapshot, never a mix.
            lock (_gate)
            {
                LastOk = DateTimeOffset.UtcNow;
                _awards.WasLive = true;
                // An empty slug from the peer does not overwrite the one already chosen.
                if (!string.IsNullOrWhiteSpace(slug)) _logSlug = slug;
                _state = new HamLogState
                {
                    Ok = true,
                    Status = lotw.JobState == "running"
                        ? "LoTW " + (string.IsNullOrEmpty(lotw.JobPhase) ? "running" : lotw.JobPhase)
                        : pending > 0 ? LogText.T("log.syncing") : "live",
                    Station = stationCs,
                    Org = stationOrg,
                    LogSlug = slug,
                    LogName = logName,
                    LogKind = logKind,
                    Count = count,
                    PendingOut = pending,
                    SlotCount = _awards.SlotKeyCount,
                    Worked = awards.worked,
                    ConfirmedLotw = awards.hnc,
                    Needed = awards.needed,
                    Url = url,
                    Lotw = lotw,
                    Qsos = freshQsos,
                    Logs = logs
                };
            }
            Updated?.Invoke();
        }
        catch (HamLogKeyException keyStop)
        {
            // Fail fast on a rotated key. Sentinel bootstrap already self-heals LORRALOR; real 401s stop here.
            LastFail = DateTimeOffset.UtcNow;
            // On a loopback URL the user is told to start the local Sentinel; otherwise the
            // exception text is shortened for the status row.
            SetDown(url, HamLogHost.IsLoopback(url)
                ? LogText.T("log.localStartSentinel")
                : SanitizePeerStatus(keyStop.Message));
        }
        catch (TaskCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException, so this case shows the
            // unreachable text.
            LastFail = DateTimeOffset.UtcNow;
            SetDown(url, LogText.T("log.unreachable"));
        }
        catch (Exception ex)
        {
            LastFail = DateTimeOffset.UtcNow;
            SetDown(url, SanitizePeerStatus(ex));
        }
    }

    /// <summary>
    /// Returns a JSON string in every case; failures take the form {ok:false, call, error}, and
    /// success is the peer body flattened by HamLogLookup.
    /// </summary>
    public async Task<string> LookupAsync(string call)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        // The call is trimmed and uppercased first; one character or fewer is rejected without a
        // request.
        if (call.Length < 2) return JsonSerializer.Serialize(new { ok = false, call, error = "call too short" });
        var (url, key) = Endpoint();
        try
        {
            using var resp = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/lookup?call=" + Uri.EscapeDataString(call), key).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return JsonSerializer.Serialize(new { ok = false, call, error = LogText.T("core.hamLookupHttp", (int)resp.StatusCode) });
            // The blank check runs first, so TrimStart leaves at least one character to index; a
            // body not starting with '{' counts as an empty lookup.
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '{')
                return JsonSerializer.Serialize(new { ok = false, call, error = LogText.T("core.hamLookupEmpty") });
            return HamLogLookup.FlattenJson(text, call);
        }
        catch (HamLogKeyException keyStop) { return JsonSerializer.Serialize(new { ok = false, call, error = keyStop.Message }); }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, call, error = Offline(ex.Message) }); }
    }

    /// <summary>
    /// Saves locally first, then pushes; returns "" when the push succeeded or in local mode, the
    /// need-fields text on missing data, and QueuedLocal when the row must wait for a later flush.
    /// </summary>
    public async Task<string> LogAsync(IReadOnlyDictionary<string, string> fields)
    {
        var adif = AdifFields.Normalize(fields);
        // CALL, QSO_DATE and TIME_ON are required after normalization; without them nothing is
        // stored.
        if (!adif.ContainsKey("CALL") || !adif.ContainsKey("QSO_DATE") || !adif.ContainsKey("TIME_ON"))
            return LogText.T("core.hamNeedFields");
        // The key is derived from the fields, so saving the same contact again maps to the same
        // store row and the same peer idempotency key.
        var idem = AdifIo.KeyFor(adif);
        // Stored as not yet pushed before any network call, so the QSO survives a peer failure or
        // a crash during the push.
        _cache.UpsertStationQso(idem, adif, false);
        // With Digi memory ready only the new row is merged; otherwise the whole memory is seeded
        // again from the store, which now includes this row.
        if (_awards.Digi.Ready) MergeSlots([RowFromFields(adif, idem)]);
        else SeedLocalBook();
        ShowLocalNow();
        if (!PeerEnabled) return "";
        var (url, key) = Endpoint();
        try
        {
            if (NeedsRemoteLogin(url)) return QueuedLocal;
            var err = await PushFieldsAsync(url, key, adif, idem).ConfigureAwait(false);
            // A failed push leaves the row pending; FlushStationPendingAsync pushes it again on a
            // later refresh.
            if (err.Length > 0) return QueuedLocal;
            _cache.MarkStationOk(idem);
            // Setting -1 makes the following RefreshAsync take the full path, since no status
            // count equals -1.
            _awards.LastQsoCount = -1;
            await RefreshAsync().ConfigureAwait(false);
            return "";
        }
        catch (HamLogKeyException) { return QueuedLocal; }
        catch { return QueuedLocal; }
    }

    /// <summary>
    /// Asks the peer to run its sync through _syncHttp; returns "" after a refresh, or a status
    /// text.
    /// </summary>
    public async Task<string> StartLogSyncAsync()
    {
        if (!PeerEnabled) return LogText.T("setup.ham.localReady");
        var (url, key) = Endpoint();
        try
        {
            if (NeedsRemoteLogin(url)) return LogText.T("core.hamKeyRejected");
            using var resp = await SendAuthAsync(_syncHttp, HttpMethod.Post, url + "/v1/sync/run", key).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized) return LogText.T("core.ham401");
                return LogText.T("log.syncError", (int)resp.StatusCode, Short(text));
            }
            // A 2xx body can still refuse: accepted:false, or ok:false with a reason, is returned
            // as that reason and no refresh follows.
            if (TryReason(text, out var reason)) return reason;
            await RefreshAsync().ConfigureAwait(false);
            return "";
        }
        catch (HamLogKeyException keyStop) { return keyStop.Message; }
        catch (Exception ex) { return SanitizePeerStatus(ex); }
    }

    /// <summary>
    /// Returns "" when the peer answers, otherwise a hint or error text; only the status code of
    /// /v1/status is checked.
    /// </summary>
    public async Task<string> ProbeAuthAsync()
    {
        var (url, _) = Endpoint();
        try
        {
            // Without an account, a loopback peer is checked by status and then /health, while a
            // remote peer is asked whether registration is needed.
            if (!HasAccount())
            {
                if (HamLogHost.IsLoopback(url))
                {
                    using var local = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/status", "").ConfigureAwait(false);
                    if (local.IsSuccessStatusCode) return "";
                    // This is the only place that trims a trailing slash from the URL before
                    // appending a path.
                    using var health = await _http.GetAsync(url.TrimEnd('/') + "/health").ConfigureAwait(false);
                    return health.IsSuccessStatusCode ? "" : LogText.T("log.unreachable");
                }
                using var status = await _http.GetAsync(url + "/v1/auth/status").ConfigureAwait(false);
                var body = await status.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The auth status body decides between the register hint and the key-rejected
                // text.
                return HamLogAuth.NeedsRegister(body) ? LogText.T("setup.ham.registerHint") : LogText.T("core.hamKeyRejected");
            }
            using var resp = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/status", "").ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return "";
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return LogText.T("core.ham401");
            return LogText.T("core.hamHttp", (int)resp.StatusCode);
        }
        catch (HamLogKeyException keyStop) { return SanitizePeerStatus(keyStop.Message); }
        catch (TaskCanceledException) { return LogText.T("log.unreachable"); }
        catch (Exception ex) { return SanitizePeerStatus(ex); }
    }

    /// <summary>
    /// Builds ADIF fields from a logged QSO, using the fallback call and grid where the QSO lacks
    /// them.
    /// </summary>
    public static Dictionary<string, string> FieldsFrom(LoggedQso qso, string fallbackCall, string fallbackGrid)
        => AdifIo.FieldsFrom(qso, fallbackCall, fallbackGrid);

    /// <summary>
    /// Publishes the store's newest 80 rows as a local-mode state; Count is the larger of the store
    /// total and the listed rows.
    /// </summary>
    private void SetLocalEngine(string url)
    {
        var cached = _cache.RecentStationQsos(80);
        var count = _cache.StationQsoCount();
        lock (_gate)
        {
            _state = CloneState(_state, ok: false, LogText.T("log.localReady"), url);
            _state.Qsos = cached;
            _state.PendingOut = 0;
            _state.Count = Math.Max(count, cached.Count);
            // Clears WasLive so that a return to peer mode starts with a full refresh.
            _awards.WasLive = false;
        }
        Updated?.Invoke();
    }

    /// <summary>
    /// Marks the peer down but keeps the QSO list; the store's newest rows are merged with what was
    /// shown, so the list does not empty when the peer drops.
    /// </summary>
    private void SetDown(string url, string status)
    {
        _awards.WasLive = false;
        var cached = _cache.RecentStationQsos(80);
        // Store reads happen before taking the lock, so store I/O never holds _gate.
        var pending = _cache.PendingStationCount();
        var stationCount = _cache.StationQsoCount();
        lock (_gate)
        {
            var merged = MergeQsoLists(cached, _state.Qsos);
            _state = CloneState(_state, ok: false, status, url);
            _state.Qsos = merged;
            // The pending count stays visible while down, showing how many QSOs wait for the next
            // flush.
            _state.PendingOut = pending;
            _state.Count = Math.Max(stationCount, merged.Count);
        }
        Updated?.Invoke();
    }

    /// <summary>Local SQLite snapshot only — no network (save/edit must appear instantly).</summary>
    private void ShowLocalNow()
    {
        var recent = _cache.RecentStationQsos(80);
        var pending = _cache.PendingStationCount();
        var stationCount = _cache.StationQsoCount();
        lock (_gate)
        {
            _state.Qsos = PeerEnabled ? MergeQsoLists(recent, _state.Qsos) : recent;
            _state.PendingOut = PeerEnabled ? pending : 0;
            _state.Count = Math.Max(stationCount, _state.Qsos.Count);
            if (!PeerEnabled) _state.Status = LogText.T("log.localReady");
        }
        Updated?.Invoke();
    }

    /// <summary>Flush station-visible queue → POST new QSO rows. Returns whether anything was pushed.</summary>
    private async Task<bool> FlushStationPendingAsync(string url, string key)
    {
        var pushed = false;
        for (var batch = 0; batch < 40; batch++)
        {
            var items = _cache.PendingStationQsos(80);
            if (items.Count == 0) break;
            foreach (var (idem, fields) in items)
            {
                var err = await PushFieldsAsync(url, key, fields, idem).ConfigureAwait(false);
                // The first failure ends the flush and returns whether earlier rows went out; the
                // rest stay queued for the next refresh. Exceptions reach RefreshAsync's catch.
                if (err.Length > 0) return pushed;
                // Each row is marked OK right after its own success, so a later failure in the
                // same batch does not cause it to be sent again.
                _cache.MarkStationOk(idem);
                pushed = true;
            }
        }
        return pushed;
    }

    /// <summary>POST one ADIF field set to the peer; empty string = ok.</summary>
    private async Task<string> PushFieldsAsync(string url, string key, IReadOnlyDictionary<string, string> fields, string idem)
    {
        var body = new
        {
            fields,
            source = "api",
            idempotency_key = idem
        };
        var payload = JsonSerializer.Serialize(body);
        using var resp = await SendAuthAsync(_http, HttpMethod.Post, url + "/v1/qsos", key, null, req =>
        {
            req.Headers.TryAddWithoutValidation("X-Idempotency-Key", idem);
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        }).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode) return "";
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The error text includes the status code and up to 90 characters of the body.
        return LogText.T("core.hamHttpBody", (int)resp.StatusCode, Short(text));
    }

    public static List<HamLogRow> MergeQsoLists(IEnumerable<HamLogRow> local, IEnumerable<HamLogRow> remote) => AdifIo.MergeQsoLists(local, remote);
    public static string QsoKey(HamLogRow q) => AdifIo.QsoKey(q);
    public static Dictionary<string, string> FieldsFromRow(HamLogRow q) => AdifIo.FieldsFromRow(q);
    /// <summary>
    /// Writes peer rows into the local store; full pulls call it in chunks of 500.
    /// </summary>
    internal void IngestRemote(IEnumerable<HamLogRow> rows) => _book.Ingest(rows);

    /// <summary>Local peer only — ADIF from SQLite on disk.</summary>
    public string ExportLocalAdif(string path, string? stationCallsign = null)
        => _book.Export(path, stationCallsign);

    public static HamLogRow RowFromFields(IReadOnlyDictionary<string, string> fields, string idem) => AdifIo.RowFromFields(fields, idem);

    /// <summary>
    /// Copies every field except Ok, Status and Url, which come from the arguments; SlotCount is
    /// taken fresh from the award memory. The Qsos and Logs lists are shared by reference with src.
    /// </summary>
    private HamLogState CloneState(HamLogState src, bool ok, string status, string url)
        => new()
        {
            Ok = ok,
            Status = status,
            Station = src.Station,
            Org = src.Org,
            LogSlug = src.LogSlug,
            LogName = src.LogName,
            LogKind = src.LogKind,
            Count = src.Count,
            PendingOut = src.PendingOut,
            SlotCount = _awards.SlotKeyCount,
            Worked = src.Worked,
            ConfirmedLotw = src.ConfirmedLotw,
            Needed = src.Needed,
            Url = url,
            Lotw = src.Lotw,
            Qsos = src.Qsos,
            Logs = src.Logs
        };

    /// <summary>Switching DB must not show QSOs/awards from another log.</summary>
    private void ResetLogMemory()
    {
        string slug;
        lock (_gate) slug = _logSlug;
        // The reset runs outside the lock, between two separate lock sections.
        _awards.Reset(slug);
        lock (_gate)
        {
            // Status stays "switching" until the next refresh fills the new log's data.
            _state = new HamLogState
            {
                Ok = _state.Ok,
                Status = "switching",
                Station = _state.Station,
                Org = _state.Org,
                LogSlug = _logSlug,
                LogName = _state.LogName,
                LogKind = _state.LogKind,
                Url = _url,
                Logs = _state.Logs
            };
        }
        Updated?.Invoke();
    }

    /// <summary>
    /// Same key scheme as LogAsync uses through AdifIo, for callers that build keys from separate
    /// fields.
    /// </summary>
    public static string IdempotencyKey(string call, string qsoDate, string timeOn, string? band = null, string? mode = null)
        => AdifIo.IdempotencyKey(call, qsoDate, timeOn, band, mode);

    private HttpRequestMessage Request(HttpMethod method, string url, string session, string? slug = null)
        => _sentinel.Request(method, url, session, slug);

    private Task<string> EnsureSessionAsync() => _sentinel.EnsureSessionAsync();

    /// <summary>
    /// Every peer request goes through SentinelPeer.SendAsync; the extra callback adds the body and
    /// headers before sending, and slug is optional.
    /// </summary>
    private Task<HttpResponseMessage> SendAuthAsync(
        HttpClient http, HttpMethod method, string requestUrl, string key, string? slug = null,
        Action<HttpRequestMessage>? extra = null)
        => _sentinel.SendAsync(http, method, requestUrl, key, slug, extra);

    /// <summary>
    /// Never throws: a non-success response, any exception, or a list with no usable entries
    /// returns the one-entry fallback built from the arguments.
    /// </summary>
    private async Task<List<HamLogDb>> FetchLogsAsync(string url, string key, string fallbackSlug, string fallbackName, string fallbackKind)
    {
        try
        {
            using var resp = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/logs", key).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return FallbackLogs(fallbackSlug, fallbackName, fallbackKind);
            await using var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var list = new List<HamLogDb>();
            if (root.TryGetProperty("logs", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    var slug = Str(el, "slug");
                    // Entries without a slug are skipped; the name defaults to the slug and the
                    // kind to "general".
                    if (slug.Length == 0) continue;
                    var qsoCount = ReadStatusQsoCount(el);
                    list.Add(new HamLogDb
                    {
                        Slug = slug,
                        Name = First(Str(el, "name"), slug),
                        Kind = First(Str(el, "kind"), "general"),
                        Locked = Bool(el, "locked"),
                        Active = Bool(el, "active"),
                        Selected = Bool(el, "selected"),
                        QsoCount = qsoCount > 0 ? qsoCount : null
                    });
                }
            }
            return list.Count > 0 ? list : FallbackLogs(fallbackSlug, fallbackName, fallbackKind);
        }
        catch { return FallbackLogs(fallbackSlug, fallbackName, fallbackKind); }
    }

    /// <summary>
    /// A blank slug becomes "main"; the entry is flagged locked, active and selected, so the
    /// selection code in RefreshAsync always finds it.
    /// </summary>
    private static List<HamLogDb> FallbackLogs(string? slug, string? name, string? kind)
        => new()
        {
            new HamLogDb
            {
                Slug = string.IsNullOrWhiteSpace(slug) ? "main" : slug!,
                Name = string.IsNullOrWhiteSpace(name) ? LogText.T("log.defaultDb") : name!,
                Kind = string.IsNullOrWhiteSpace(kind) ? "general" : kind!,
                Locked = true,
                Active = true,
                Selected = true
            }
        };

    /// <summary>
    /// Limit is clamped to 1..200, so 500 becomes 200 and 0 becomes 1; offset is added only when
    /// positive and the call filter is URL-escaped.
    /// </summary>
    private async Task<List<HamLogRow>> FetchQsosAsync(string url, string key, string filter, int limit, int offset = 0, HttpClient? http = null)
    {
        http ??= _http;
        var qs = "?limit=" + Math.Clamp(limit, 1, 200);
        if (offset > 0) qs += "&offset=" + offset;
        if (!string.IsNullOrEmpty(filter)) qs += "&call=" + Uri.EscapeDataString(filter);
        using var resp = await SendAuthAsync(http, HttpMethod.Get, url + "/v1/qsos" + qs, key).ConfigureAwait(false);
        // A non-success response or an unexpected JSON shape gives an empty list; malformed JSON
        // throws to the caller.
        if (!resp.IsSuccessStatusCode) return new List<HamLogRow>();
        await using var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        var arr = QsoArray(doc.RootElement);
        if (arr.ValueKind != JsonValueKind.Array) return new List<HamLogRow>();
        var list = new List<HamLogRow>();
        foreach (var el in arr.EnumerateArray()) list.Add(ReadQsoRow(el));
        return list;
    }

    /// <summary>
    /// Re-pull when the server holds clearly more QSOs than the local mirror, or its
    /// count changed since the last pull (at most one pull every 2 minutes).
    /// </summary>
    private void MaybeScheduleFullPull(string url, string key, int remoteCount)
    {
        var cache = _cache.StationQsoCount();
        // Example: remote 1,000, store 950, last full pull confirmed at 0 gives behind; once a
        // pull confirms 1,000, behind stays false until the remote grows past that.
        var behind = remoteCount > cache + 20 && remoteCount > _awards.SlotPullOkAt;
        if (DateTimeOffset.UtcNow < _awards.NextSlotFetch) return;
        if (!behind && remoteCount == _awards.SlotCountSeen) return;
        // Only the caller that switches the flag from 0 to 1 starts a pull; others return.
        if (Interlocked.CompareExchange(ref _fullPullRunning, 1, 0) != 0) return;
        // Seen count and next time are set before the task starts, so refreshes during the pull do
        // not schedule another.
        _awards.SlotCountSeen = remoteCount;
        _awards.NextSlotFetch = DateTimeOffset.UtcNow.AddMinutes(2);
        _ = Task.Run(async () =>
        {
            try { await RefreshSlotsAsync(url, key, remoteCount).ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref _fullPullRunning, 0); }
        });
    }

    /// <summary>
    /// Pages the full log from the API, falls back to the ADIF export when that looks short, stores
    /// the rows and replaces the award memory.
    /// </summary>
    private async Task RefreshSlotsAsync(string url, string key, int expectedCount = 0)
    {
        try
        {
            var rows = await FetchAllRemoteQsosAsync(url, key).ConfigureAwait(false);
            // The export is tried at 250 rows or fewer, or below 90% of the expected count; with
            // 1,000 expected, 850 API rows are below 900, so it is tried, and the larger set wins.
            if (rows.Count <= 250 || (expectedCount > 0 && rows.Count < (int)(expectedCount * 0.9)))
            {
                try
                {
                    var adif = await DownloadExportAdifAsync(url, key).ConfigureAwait(false);
                    if (adif != null && LooksLikeAdif(adif))
                    {
                        var parsed = ParseAdif(adif);
                        if (parsed.Count > rows.Count) rows = parsed;
                    }
                }
                catch { /* keep API rows */ }
            }
            if (rows.Count > 0)
            {
                // Persist BEFORE applying slots — a lot palette tap can read SQLite
                // mid-backfill. Chunk inserts so ~6k rows never hold one writer lock for minutes.
                for (var off = 0; off < rows.Count; off += 500)
                    IngestRemote(rows.Skip(off).Take(500));
                ApplySlots(rows, replace: true);
                ShowLocalNow();

                // Within 5 of the expected count counts as complete: with 1,000 expected, 996 rows
                // set SlotPullOkAt to 1,000.
                if (expectedCount > 0 && rows.Count >= expectedCount - 5)
                {
                    _awards.SlotPullOkAt = expectedCount;
                }
                return;
            }
        }
        catch { }   // snapshot path stays authoritative on transient errors
        // Reached on zero rows or an error: a seen count of -1 cannot equal any count, so a pull
        // is scheduled again 20 s later.
        lock (_gate)
        {
            _awards.SlotCountSeen = -1;
            _awards.NextSlotFetch = DateTimeOffset.UtcNow.AddSeconds(20);
        }
    }

    /// <summary>Page through the log cursor (200/page) — full logbook for slots + map.</summary>
    private async Task<List<HamLogRow>> FetchAllRemoteQsosAsync(string url, string key)
    {
        var all = new List<HamLogRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var page = 0; page < 500; page++)
        {
            var batch = await FetchQsosAsync(url, key, "", 200, page * 200, _slowHttp).ConfigureAwait(false);
            if (batch.Count == 0) break;
            var added = 0;
            foreach (var q in batch)
            {
                // Rows without an Id use the QSO key; rows whose key is also empty are dropped.
                var k = string.IsNullOrWhiteSpace(q.Id) ? QsoKey(q) : q.Id!;
                if (k.Length == 0) k = QsoKey(q);
                if (k.Length == 0 || !seen.Add(k)) continue;
                all.Add(q);
                added++;
            }
            // Stops on a short page, or on a page that adds nothing new, so a peer that repeats
            // the same page ends the loop early.
            if (added == 0 || batch.Count < 200) break;
        }
        return all;
    }

    /// <summary>Authoritative UTF-8 ADIF from the peer (worked grid matching).</summary>
    public async Task<string> FetchExportAdifAsync()
    {
        var (url, key) = Endpoint();
        try
        {
            var text = await DownloadExportAdifAsync(url, key).ConfigureAwait(false);
            return text ?? "";
        }
        catch (HamLogKeyException keyStop) { return keyStop.Message; }
        catch (Exception ex) { return SanitizePeerStatus(ex); }
    }

    /// <summary>
    /// Returns the parsed export rows, or an empty list when there is no body or it does not look
    /// like ADIF.
    /// </summary>
    private async Task<List<HamLogRow>> FetchAdifAsync(string url, string key)
    {
        var text = await DownloadExportAdifAsync(url, key).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text)) return new();
        return LooksLikeAdif(text) ? ParseAdif(text) : new();
    }

    /// <summary>Peer ADIF QSO search — `GET /v1/qsos/export.adi` with identity filters (+ wide peer timeout).</summary>
    public async Task<List<Dictionary<string, string>>> FindRecordsAsync(IReadOnlyDictionary<string, string> search)
    {
        var (url, key) = Endpoint();
        // Pairs with a blank key or value are dropped; keys are lowercased and both parts are
        // trimmed and escaped.
        var q = string.Join("&", search
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .Select(kv => Uri.EscapeDataString(kv.Key.Trim().ToLowerInvariant()) + "=" + Uri.EscapeDataString(kv.Value.Trim())));
        try
        {
            using var resp = await SendAuthAsync(_slowHttp, HttpMethod.Get, url + ExportAdifRequestPath() + (q.Length > 0 ? "?" + q : ""), key).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (LooksLikeAdif(text)) return AdifIo.ParseAdifRecords(text);
            }
        }
        catch (HamLogKeyException) { /* fall through */ }
        catch (Exception) { /* fall through */ }
        // Export path failed — filter the station mirror locally.
        return LocalRecords(search);
    }

    /// <summary>
    /// Honors only the call, band and mode entries, looked up by lowercase key, with exact matches
    /// that ignore case; other search keys are ignored.
    /// </summary>
    private List<Dictionary<string, string>> LocalRecords(IReadOnlyDictionary<string, string> search)
    {
        string Want(string k) => search.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
        var call = Want("call");
        var band = Want("band");
        var mode = Want("mode");
        var rows = _cache.AllStationFields(0);
        var result = new List<Dictionary<string, string>>();
        foreach (var r0 in rows)
        {
            // Each row is copied into a case-insensitive dictionary, so "CALL" and "call" fields
            // match alike.
            var r = new Dictionary<string, string>(r0, StringComparer.OrdinalIgnoreCase);
            string Get(string k) => r.TryGetValue(k, out var v) ? v : "";
            if (call.Length > 0 && !Get("call").Equals(call, StringComparison.OrdinalIgnoreCase)) continue;
            if (band.Length > 0 && !Get("band").Equals(band, StringComparison.OrdinalIgnoreCase)) continue;
            // Mode matches either MODE or SUBMODE; a search for "FT4" matches MODE=MFSK with
            // SUBMODE=FT4.
            if (mode.Length > 0
                && !Get("mode").Equals(mode, StringComparison.OrdinalIgnoreCase)
                && !Get("submode").Equals(mode, StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(r);
        }
        return result;
    }

    /// <summary>
    /// Returns null on a non-success status; exceptions reach the caller.
    /// </summary>
    private async Task<string?> DownloadExportAdifAsync(string url, string key)
    {
        using var resp = await SendAuthAsync(_slowHttp, HttpMethod.Get, url + ExportAdifPath, key).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Any failure, including a rejected key, returns null.
    /// </summary>
    public async Task<SentinelStationSettings?> GetSettingsAsync()
    {
        var (url, key) = Endpoint();
        try
        {
            using var resp = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/settings", key).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return SentinelSettingsJson.ReadGet(body);
        }
        catch (HamLogKeyException) { return null; }
        catch { return null; }
    }

    /// <summary>
    /// Returns "" on success, or a status text with up to 90 characters of the body.
    /// </summary>
    public async Task<string> PutSettingsAsync(SentinelStationSettings settings)
    {
        var (url, key) = Endpoint();
        try
        {
            if (NeedsRemoteLogin(url)) return LogText.T("core.hamKeyRejected");
            var payload = SentinelSettingsJson.WritePut(settings);
            using var resp = await SendAuthAsync(_http, HttpMethod.Put, url + "/v1/settings", key, null, req =>
            {
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            }).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return LogText.T("core.hamHttpBody", (int)resp.StatusCode, Short(text));
            }
            return "";
        }
        catch (HamLogKeyException keyStop) { return keyStop.Message; }
        catch (Exception ex) { return Offline(ex.Message); }
    }

    /// <summary>
    /// On a non-success status or any exception the current LoTW state is returned, so one failed
    /// poll does not blank the job display.
    /// </summary>
    private async Task<HamLogLotw> FetchLotwAsync(string url, string key)
    {
        try
        {
            using var resp = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/sync/lotw", key).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return State.Lotw;
            await using var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Missing job or download objects become default elements whose ValueKind is
            // Undefined; the checks below then supply "idle", empty strings, zeros and false.
            var job = root.TryGetProperty("job", out var j) ? j : default;
            var dl = root.TryGetProperty("download", out var d) ? d : default;
            return new HamLogLotw
            {
                Found = Bool(root, "found"),
                Configured = Bool(root, "download_configured", "downloadConfigured"),
                Version = Str(root, "version"),
                Pending = Int(root, "pending"),
                JobState = job.ValueKind == JsonValueKind.Object ? Str(job, "state") : "idle",
                JobPhase = job.ValueKind == JsonValueKind.Object ? Str(job, "phase") : "",
                JobReason = job.ValueKind == JsonValueKind.Object ? Str(job, "reason") : "",
                JobMode = job.ValueKind == JsonValueKind.Object ? Str(job, "mode") : "",
                Matched = job.ValueKind == JsonValueKind.Object ? Int(job, "matched") : 0,
                Created = job.ValueKind == JsonValueKind.Object ? Int(job, "created") : 0,
                QsoCursor = dl.ValueKind == JsonValueKind.Object ? Str(dl, "qso_cursor", "qsoCursor") : "",
                QslCursor = dl.ValueKind == JsonValueKind.Object ? Str(dl, "qsl_cursor", "qslCursor") : "",
                FirstTime = dl.ValueKind == JsonValueKind.Object && Bool(dl, "first_time", "firstTime"),
                DownloadMode = dl.ValueKind == JsonValueKind.Object ? Str(dl, "mode") : ""
            };
        }
        catch { return State.Lotw; }
    }

    /// <summary>
    /// Reads lifetime mixed-mode DXCC totals; on failure the current totals are returned.
    /// </summary>
    private async Task<(int worked, int hnc, int needed)> FetchAwardsAsync(string url, string key)
    {
        try
        {
            using var resp = await SendAuthAsync(_http, HttpMethod.Get, url + "/v1/awards/dxcc?scope=lifetime&mode=mixed", key).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return (_state.Worked, _state.ConfirmedLotw, _state.Needed);
            await using var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // NextAwards moves ahead only after a parsed success, so failures are retried on the
            // next full refresh.
            _awards.NextAwards = DateTimeOffset.UtcNow.AddMinutes(10);
            return (Int(root, "worked"), Int(root, "confirmed_lotw", "confirmedLotw"), Int(root, "needed"));
        }
        catch { return (_state.Worked, _state.ConfirmedLotw, _state.Needed); }
    }

    /// <summary>Fast seed: all local ADIF files in the data folder (before the peer answers).</summary>
    private void LoadLocalAdif()
    {
        var dir = Path.Combine(LogEngineHost.DataRoot(), "log");
        if (!Directory.Exists(dir)) return;
        var all = new List<HamLogRow>();
        foreach (var f in Directory.GetFiles(dir, "*.adi").Concat(Directory.GetFiles(dir, "*.adif")))
        {
            try { all.AddRange(ParseAdif(File.ReadAllText(f))); } catch { /* ignore */ }
        }
        // The memory is replaced only when some rows were found, so an empty or missing folder
        // leaves it as it was.
        if (all.Count > 0) ApplySlots(all, replace: true);
    }

    // --- award slots ---

    /// <summary>Follow-up pulls add new QSOs; never shrink memory.</summary>
    private void MergeSlots(IReadOnlyList<HamLogRow> rows) => ApplySlots(rows, replace: false);

    /// <summary>
    /// Tags the award memory with the current slug so SetLogSlug can detect memory left over from
    /// another log, then raises Updated.
    /// </summary>
    private void ApplySlots(IReadOnlyList<HamLogRow> rows, bool replace)
    {
        string slug;
        lock (_gate) slug = _logSlug;
        _awards.Apply(rows, replace, slug);
        Updated?.Invoke();
    }

    // --- parsing ---

    private static JsonElement QsoArray(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array) return root;
        if (root.ValueKind != JsonValueKind.Object) return default;
        foreach (var key in new[] { "qsos", "items", "data", "rows" })
        {
            if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Array) return el;
        }
        return default;
    }

    internal static List<HamLogRow> ParseAdif(string text) => AdifIo.ParseAdif(text);

    /// <summary>
    /// Maps one peer QSO, either flat ADIF-shaped or with a nested model, to a row; StartUtc is the
    /// current time when start_utc and startUtc are absent.
    /// </summary>
    internal static HamLogRow ReadQsoRow(JsonElement el)
    {
        DateTimeOffset start = DateTimeOffset.UtcNow;
        var startUtc = Str(el, "start_utc", "startUtc");
        if (!string.IsNullOrEmpty(startUtc))
            DateTimeOffset.TryParse(startUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out start);

        var hasFields = TryGetProp(el, "fields", out var fields) && fields.ValueKind == JsonValueKind.Object;
        // Tries each name on the top-level object first and then on the nested fields object; name
        // matching ignores case through TryGetProp.
        string Field(params string[] names)
        {
            var t = Str(el, names);
            if (t.Length > 0) return t;
            return hasFields ? Str(fields, names) : "";
        }
        var lotw = false; var lotwSent = false; var eqsl = false; var eqslSent = false;
        var clublog = false; var qrz = false; var card = false;
        // Confirmed is set for confirmed, verified, y, yes and received; sent is set for those and
        // for uploaded, accepted and sent. Clublog, qrz and card keep only sent, and a later entry
        // for a channel overwrites an earlier one.
        if (TryGetProp(el, "confirmations", out var confs) && confs.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in confs.EnumerateArray())
            {
                var ch = Str(c, "channel").ToLowerInvariant();
                var st = Str(c, "status").ToLowerInvariant();
                var based = st is "confirmed" or "verified" or "y" or "yes" or "received";
                var sent = based || st is "uploaded" or "accepted" or "sent";
                switch (ch)
                {
                    case "lotw": lotw = based; lotwSent = sent; break;
                    case "eqsl": eqsl = based; eqslSent = sent; break;
                    case "clublog": clublog = sent; break;
                    case "qrz": qrz = sent; break;
                    case "card": card = sent; break;
                }
            }
        }
        // Some rows carry upload state only on the flat ADIF-shaped fields — fold it in.
        ApplyQslFlag(Field("lotw", "LOTW_QSL_RCVD", "LOTW"), ref lotw, ref lotwSent);
        ApplyQslFlag(Field("eqsl", "EQSL_QSL_RCVD", "EQSL"), ref eqsl, ref eqslSent);
        // For qrz, clublog and card the same variable is passed as both refs, so one flag takes
        // both results.
        ApplyQslFlag(Field("qrz", "QRZCOM_QSO_UPLOAD_STATUS"), ref qrz, ref qrz);
        ApplyQslFlag(Field("clublog", "CLUBLOG_QSO_UPLOAD_STATUS"), ref clublog, ref clublog);
        ApplyQslFlag(Field("card", "QSL_RCVD"), ref card, ref card);
        // The country comes from top-level countryName or country, else from the COUNTRY field.
        var countryName = First(Str(el, "countryName", "country"), Field("COUNTRY"));
        var dxccCode = Field("DXCC", "dxcc");
        // A numeric dxcc replaces the code from fields; an object fills only the name or code that
        // is still empty.
        if (TryGetProp(el, "dxcc", out var dxProp))
        {
            // The API v2.0 model nests the enriched record: dxcc.{name, adif}.
            if (dxProp.ValueKind == JsonValueKind.Number)
                dxccCode = First(dxProp.ToString(), dxccCode);
            else if (dxProp.ValueKind == JsonValueKind.Object)
            {
                if (countryName.Length == 0) countryName = Str(dxProp, "name", "entity");
                if (dxccCode.Length == 0) dxccCode = Str(dxProp, "adif", "dxcc");
            }
        }
        return new HamLogRow
        {
            Id = Str(el, "id"),
            Call = First(Str(el, "contacted_call", "contactedCall"), Field("CALL")),
            Station = First(Str(el, "station_callsign", "stationCallsign"), Field("STATION_CALLSIGN")),
            Operator = Field("OPERATOR"),
            StartUtc = start,
            Band = First(Str(el, "band"), Field("BAND")),
            Mode = First(Str(el, "mode"), Field("MODE")),
            Submode = Field("SUBMODE"),
            FreqMhz = ReadFreqMhz(el),
            RstSent = Field("RST_SENT", "rstSent"),
            RstRcvd = Field("RST_RCVD", "rstRcvd"),
            Grid = Field("GRIDSQUARE", "gridsquare", "grid").ToUpperInvariant(),
            Name = Field("NAME", "name"),
            Qth = Field("QTH", "qth"),
            Comment = Field("COMMENT", "comment"),
            TxPwr = Field("TX_PWR"),
            Country = countryName,
            Dxcc = dxccCode,
            Cont = Field("CONT"),
            Cqz = Field("CQZ"),
            Ituz = Field("ITUZ"),
            Iota = First(Field("IOTA_REF", "IOTA"), ""),
            Sota = First(Field("SOTA_REF", "sota"), ""),
            Wwff = First(Field("WWFF_REF", "wwff"), ""),
            State = Field("STATE"),
            Cnty = Field("CNTY"),
            Pota = First(Field("POTA_REF", "pota"), ""),
            Action = Str(el, "action"),
            Lotw = lotw, LotwSent = lotwSent,
            Eqsl = eqsl, EqslSent = eqslSent,
            Clublog = clublog, Qrz = qrz, Card = card
        };
    }

    /// <summary>
    /// Hz fields come first: 14074000 Hz becomes 14.074. Otherwise a MHz field is scaled by size
    /// and zero is returned when nothing is usable.
    /// </summary>
    private static double ReadFreqMhz(JsonElement el)
    {
        // v2.0 model: freqHz (or freq_hz) in Hz.
        if (TryGetProp(el, "freqHz", out var hz) || TryGetProp(el, "freq_hz", out hz))
        {
            if (hz.ValueKind == JsonValueKind.Number && hz.TryGetInt64(out var v) && v > 0) return v / 1e6;
            if (hz.ValueKind == JsonValueKind.String && long.TryParse(hz.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0) return v / 1e6;
        }
        // Flat ADIF shape: FREQ in MHz.
        var raw = Str(el, "FREQ", "freq", "freqMhz", "freq_mhz");
        if (raw.Length == 0 && TryGetProp(el, "fields", out var f) && f.ValueKind == JsonValueKind.Object)
            raw = Str(f, "FREQ", "freq", "freqMhz", "freq_mhz");
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n <= 0) return 0;
        // Some shapes ship Hz or kHz despite the name — bring them to MHz.
        if (n > 1_000_000) return n / 1e6;
        if (n > 1000) return n / 1e3;
        return n;
    }

    private static void ApplyQslFlag(string raw, ref bool confirmed, ref bool sent)
        => AdifIo.ApplyQslFlag(raw, ref confirmed, ref sent);

    /// <summary>
    /// Whitespace-only counts as empty, so "  " falls through to b.
    /// </summary>
    private static string First(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;

/// <summary>
/// Returns true with a reason when the body refuses: accepted:false gives its reason or a default
/// text, and ok:false counts only with a non-empty reason; a body that is not JSON returns false.
/// </summary>
private static bool TryReason(string body, out string reason)
    {
        reason = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("accepted", out var acc) && acc.ValueKind == JsonValueKind.False)
            {
                reason = Str(root, "reason");
                if (string.IsNullOrEmpty(reason)) reason = "LoTW download already running.";
                return true;
            }
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            {
                reason = Str(root, "reason", "detail", "error");
                return !string.IsNullOrEmpty(reason);
            }
        }
        catch { /* not JSON */ }
        return false;
    }

    /// <summary>
    /// Tries the exact name first, then the first property matching without regard to case, in
    /// document order; a non-object yields false.
    /// </summary>
    private static bool TryGetProp(JsonElement el, string name, out JsonElement value)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }
        if (el.TryGetProperty(name, out value)) return true;
        foreach (var p in el.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Returns the first name holding a string, number or boolean; numbers keep their raw JSON text
    /// and booleans become "true" or "false". Null, arrays and objects move on to the next name.
    /// </summary>
    private static string Str(JsonElement el, params string[] names)
    {
        if (el.ValueKind != JsonValueKind.Object) return "";
        foreach (var n in names)
        {
            if (!TryGetProp(el, n, out var v)) continue;
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            if (v.ValueKind == JsonValueKind.Number) return v.ToString();
            if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) return v.GetBoolean() ? "true" : "false";
        }
        return "";
    }

    /// <summary>Engine GET /v1/status uses qso_count; remote peers may send qso_count or qsoCount.</summary>
    internal static int ReadStatusQsoCount(JsonElement st)
        => Int(st, "qso_count", "qsoCount", "qsos");

    /// <summary>
    /// Unlike Str, names must match exactly in case; numbers that do not fit Int32, such as 3.5,
    /// and unparsable strings move on to the next name, and 0 is the default.
    /// </summary>
    private static int Int(JsonElement el, params string[] names)
    {
        if (el.ValueKind != JsonValueKind.Object) return 0;
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var v)) continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)) return s;
        }
        return 0;
    }

    /// <summary>
    /// Exact-case names; JSON true or false decides at once, while strings count as true only for
    /// "1", "true" or "yes", so "True" or "no" moves on to the next name.
    /// </summary>
    private static bool Bool(JsonElement el, params string[] names)
    {
        if (el.ValueKind != JsonValueKind.Object) return false;
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var v)) continue;
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            if (v.ValueKind == JsonValueKind.String)
            {
                var s = (v.GetString() ?? "").Trim();
                if (s is "1" or "true" or "yes") return true;
            }
        }
        return false;
    }

    /// <summary>Map transport failures to a friendly one-liner (App status row).</summary>
    public static string SanitizePeerStatus(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return LogText.T("log.unreachable");
        var t = text.Trim();
        if (IsTransportNoise(t)) return LogText.T("log.unreachable");
        return t.Length <= 80 ? t : t[..80];
    }

    /// <summary>
    /// A transport exception anywhere in the inner-exception chain gives the unreachable text;
    /// otherwise the message goes through the text overload.
    /// </summary>
    public static string SanitizePeerStatus(Exception ex)
    {
        if (ex == null) return LogText.T("log.unreachable");
        if (IsTransportException(ex)) return LogText.T("log.unreachable");
        return SanitizePeerStatus(ex.Message);
    }

    /// <summary>
    /// Walks the exception and its inner exceptions, so an HttpRequestException that wraps a
    /// SocketException matches at the first level.
    /// </summary>
    public static bool IsTransportException(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException!)
        {
            if (cur is SocketException or HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
                return true;
        }
        return false;
    }

    /// <summary>Peer unreachable — map raw .NET socket/HTTP text to a steady user line.</summary>
    public static bool IsTransportNoise(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        return text.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
            || text.Contains("canceled", StringComparison.OrdinalIgnoreCase)
            || text.Contains("cancelled", StringComparison.OrdinalIgnoreCase)
            || text.Contains("HttpClient", StringComparison.OrdinalIgnoreCase)
            || text.Contains("TaskCanceled", StringComparison.OrdinalIgnoreCase)
            || text.Contains("refused", StringComparison.OrdinalIgnoreCase)
            || text.Contains("unreachable", StringComparison.OrdinalIgnoreCase)
            || text.Contains("failed to connect", StringComparison.OrdinalIgnoreCase)
            || text.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
            || text.Contains("name or service not known", StringComparison.OrdinalIgnoreCase)
            || text.Contains("SocketException", StringComparison.OrdinalIgnoreCase)
            || text.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Could not connect", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same mapping as SanitizePeerStatus, used for exception texts in the catch blocks.
    /// </summary>
    private static string Offline(string text) => SanitizePeerStatus(text);

    /// <summary>
    /// Cuts echoed HTTP bodies to 90 characters.
    /// </summary>
    private static string Short(string text) => text.Length <= 90 ? text : text[..90];

    /// <summary>
    /// Cancels the loop, then disposes its token source and the peer; an exception from Cancel is
    /// ignored so both disposals still run.
    /// </summary>
    public void Dispose()
    {
        try { _loop?.Cancel(); } catch { /* ignore */ }
        _loop?.Dispose();
        _sentinel.Dispose();
    }
}
