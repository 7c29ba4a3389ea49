using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Core.Modules;
using HamCommandCenter.Core.Radio;
using HamCommandCenter.Core.Radio.Memories;
using HamCommandCenter.Core.Update;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

// The service's own state: the stores, the rig and CAT links, the feeds, and the small helpers the
// other parts share.
public sealed partial class CockpitService
{
    private const string AtrPttOwner = "atr";
    private const string SwrLimitKey = "radio.swrLimit";
    private const double SwrLimitDefault = 3.0;
    private const string ScanSettingKey = "radio.scan";

    private readonly SettingsStore _settings;
    private readonly FieldCache _cache;
    private readonly HamLogClient _hamlog;
    private readonly FeedOrchestrator _feeds;
    private readonly ClusterModel _cluster;
    private readonly RigBridgeEngine _rig;
    private readonly CatEngine _cat = new();
    private readonly EngineLog _moduleLog = new();
    private readonly DeskSession _session = new();
    private readonly DeskChoice _ops = new();
    private readonly object _memGate = new();
    private readonly RadioScanner _scanner = new();
    private readonly Dictionary<string, string> _moduleFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ModuleMapLayer> _moduleMaps = new(StringComparer.OrdinalIgnoreCase);
    private readonly PropagationService _prop = new();
    private readonly PskReporterUpload _pskUpload = new();
    private readonly HttpClient _http = new();
    private readonly RfScopeHub _scopeHub = new();
    private readonly AfScopeSource _afScope = new();
    private readonly string? _bookBackup;

    private string _userModuleRoot = "";
    private ModuleHost? _moduleHost;
    private WorkAudioBus? _workBus;
    private IScuDoor? _scuLink;
    private Atr1000Link? _atr;
    private LocalIfPan? _localIf;
    private YaesuUsbScope? _usbScope;
    private RxAudioScopeCapture? _afCapture;
    private CivSerialProxy? _civProxy;
    private RadioAf? _af;
    private RadioIq? _iq;
    private RadioAudio? _radioAudio;
    private RadioMonitor? _monitor;
    private RadioMemories? _mem;
    private UpdateService? _updates;
    private CancellationTokenSource? _scanCts, _backgroundCts;
    private string? _deskStatus, _radioTrouble;
    private bool _scanLoaded, _atrOff, _rotorOff, _logOff;
    private int _stationStarted;
    private List<ModuleRow> _moduleRows = new();

    /// <summary>Raised whenever something the desk shows has changed.</summary>
    public event Action? Changed;

    /// <summary>What went wrong while the modules were staged and loaded.</summary>
    public IReadOnlyList<string> ModuleProblems { get; private set; } = Array.Empty<string>();

    public CockpitService() : this(AppInfo.DatabasePath()) { }

    public CockpitService(string databasePath)
    {
        _settings = new SettingsStore(databasePath);
        _cache = new FieldCache(databasePath);
        _hamlog = new HamLogClient(_cache);
        _feeds = new FeedOrchestrator(_cache);
        _cluster = new ClusterModel(_settings, () => AppInfo.SpotTtlMinutes);
        _feeds.SpotReceived += spot =>
        {
            _cluster.Spots[spot.Key] = spot;
            RaiseSpotsChanged();
            Changed?.Invoke();
        };
        _feeds.Changed += () => Changed?.Invoke();
        _bookBackup = BookBackup.RunAtStart();
        _rig = new RigBridgeEngine(RigFactory);
        _rig.Settings.FromStore(_settings);
        _cat.Changed += () => Changed?.Invoke();
    }

    internal SettingsStore Settings => _settings;

    /// <summary>The Hamlib install and its model list, behind every rig session.</summary>
    public HamlibRigFactory RigFactory { get; } = new();

    /// <summary>The radio bridge: the rig session and its settings.</summary>
    public RigBridgeEngine Rig => _rig;

    /// <summary>
    /// The station's services: the log engine (the logbook daemon woken at its URL, started here when
    /// it is installed beside the console), the spot feeds and the PSK Reporter upload.
    /// </summary>
    public void StartStation()
    {
        // The desk calls this on every load of its page; the services start once.
        if (Interlocked.Exchange(ref _stationStarted, 1) == 1) return;
        if (!_logOff)
        {
            var url = _settings.Get("hamlog.url", AppInfo.DefaultHamLogUrl);
            void Peer(string at) => _hamlog.Configure(at, _settings.Get("hamlog.user"), _settings.Get("hamlog.password"), peer: true);
            // The daemon may come up on another port than asked: the log engine follows it.
            HamLogHost.Shared.UrlChanged += Peer;
            HamLogHost.Shared.Changed += () => Changed?.Invoke();
            HamLogHost.Shared.StartWatchdog(url, _settings.Get("hamlog.key", AppInfo.DefaultHamLogKey));
            Peer(HamLogHost.Shared.Url);
        }
        _feeds.ConfigureClusters(_settings.Get("clusterHost", AppInfo.DefaultClusterHost), Port("clusterPort", AppInfo.DefaultClusterPort),
            _settings.Get("rbnHost", AppInfo.DefaultRbnHost), Port("rbnPort", AppInfo.DefaultRbnPort));
        // The spot sources the feeds poll; a setting points one elsewhere (a loopback stand-in, say).
        _feeds.Summit.SpotUrl = _settings.Get("feeds.summitUrl", _feeds.Summit.SpotUrl);
        _feeds.Pota.SpotUrl = _settings.Get("feeds.potaUrl", _feeds.Pota.SpotUrl);
        _feeds.Psk.QueryUrl = _settings.Get("feeds.pskUrl", _feeds.Psk.QueryUrl);
        var sota = _settings.Get("feeds.sotaUrl");
        if (sota.Length > 0) _feeds.Hunt.SpotUrls = [sota];
        ApplyStationToFeeds();
        _pskUpload.SetStation(EffectiveMyCall(), EffectiveMyGrid());
        // Where the reports go; a setting points them elsewhere (a loopback stand-in, say).
        _pskUpload.TargetHost = _settings.Get("psk.host", PskReporterUpload.Host);
        _pskUpload.TargetPort = Port("psk.port", PskReporterUpload.Port);
        _pskUpload.Enabled = _settings.Get("psk.upload", "1") != "0";
        _feeds.Start();
        _pskUpload.Start();
        // A station saved in an earlier run opens its saved rig at start, as Setup's first save does.
        if (Identity.Valid) StartEngines();
    }

    /// <summary>The station's callsign and position (from its grid) for the spot feeds and clusters.</summary>
    private void ApplyStationToFeeds()
    {
        var here = StationLocator.TryParse(EffectiveMyGrid(), out var at) ? at : default;
        _feeds.ApplyStation(EffectiveMyCall(), here.Lat, here.Lon);
    }

    /// <summary>The radio from the saved setup: the rig session, the CAT link and the ATR-1000.</summary>
    public void StartEngines()
    {
        ApplyRadioFromSettings();
        ApplyAtrLink();
    }

    private PskReporterService _psk => _feeds.Psk;

    /// <summary>A port kept in the settings; the fallback when it is missing or not a number.</summary>
    private int Port(string key, int fallback) => int.TryParse(_settings.Get(key), out var port) ? port : fallback;

    private bool AtrMetersLive => _atr is { HasMeter: true };

    private string EffectiveMyCall() => _settings.Get("identity.call").Trim().ToUpperInvariant();

    private string EffectiveMyGrid() => _settings.Get("identity.grid").Trim().ToUpperInvariant();

    /// <summary>The dial the operator sees: the CAT frequency.</summary>
    private long OperatorDialHz() => _cat.FreqHz;

    /// <summary>One VFO write, off the caller's thread.</summary>
    private void ApplyFastVfo(ulong hz) => _ = _cat.SetFreqAsync((long)hz);

    /// <summary>The receive and transmit sound cards the radio audio uses.</summary>
    public (string In, string Out) RadioAudioDevices => (_settings.Get("ft8.audioIn"), _settings.Get("ft8.audioOut"));

    private int SafeCount()
    {
        try { return _hamlog.LocalCount; }
        catch { return 0; }
    }

    /// <summary>Puts a module on a desk view ("work" is the desk itself).</summary>
    public void SetModule(string view, string how)
    {
        _ops.SetModule(view, how);
        Changed?.Invoke();
    }

    /// <summary>A string, or the fallback when the key is missing or not a string.</summary>
    internal static string Js(JsonElement root, string key, string fallback)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? fallback : fallback;

    private static bool Js(JsonElement root, string key, bool fallback)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var v)
           && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : fallback;

    /// <summary>Applies the saved rig (its session starts rigctld) and points the CAT poll at the rig's listen port.</summary>
    private void ApplyRadioFromSettings()
    {
        _rig.Load(_settings);
        if (_rig.Settings.IsConfigured)
            _cat.Start(_rig.Settings.ConnectHost, _rig.Settings.ResolvedListenPort());
        else _cat.Stop();
    }

    /// <summary>Connects or drops the ATR-1000 tuner as its module and host say.</summary>
    private void ApplyAtrLink()
    {
        if (_atrOff || !_rig.Settings.UsesAtr)
        {
            _atr?.Dispose();
            _atr = null;
            return;
        }
        var (host, port) = _rig.Settings.AtrEndpoint;
        if (_atr is null)
        {
            _atr = new Atr1000Link();
            _atr.Updated += () => Changed?.Invoke();
        }
        _atr.Configure(host, port);
        // The tuner comes up with its link: the WebSocket opens now, not on a later call.
        _ = _atr.EnsureConnectedAsync();
    }

    /// <summary>With the LOG module off the modules write to OffBook; else the daemon's log.</summary>
    private void ApplyLogModule()
    {
        if (_logOff) _moduleLog.Write("log module off: QSOs are not logged");
        else _hamlog.Start();
    }

    private void StopCivProxy()
    {
        try { _civProxy?.Dispose(); } catch { }
        _civProxy = null;
    }

    private void StopAfCapture()
    {
        try { _afCapture?.Dispose(); } catch { }
        _afCapture = null;
    }

    /// <summary>Notes from staging pending packages go to the module log.</summary>
    private void Admit(string text) => _moduleLog.Write(text);

    private static ModuleRow Row(ModuleManifest manifest, string source, bool loaded)
        => new(manifest.Id ?? "", manifest.Name ?? manifest.Id ?? "", manifest.Version ?? "",
               manifest.IsTool ? "tool" : "desk", source, loaded, "");

    /// <summary>"program" for modules shipped beside the program, else "operator".</summary>
    private string Actual(string folder)
        => _userModuleRoot.Length > 0
           && Path.GetFullPath(folder).StartsWith(Path.GetFullPath(_userModuleRoot), StringComparison.OrdinalIgnoreCase)
            ? "operator" : "program";

    /// <summary>Adds each module to the host; the ones turned off are skipped.</summary>
    public async Task LoadModulesAsync(IEnumerable<ILorralorModule> modules, IReadOnlySet<string>? off)
    {
        foreach (var module in modules)
        {
            if (off != null && off.Contains(module.Manifest.Id ?? "") && module.Manifest.Id != AtrPttOwner) continue;
            await Modules.AddAsync(module, AppInfo.Version).ConfigureAwait(false);
        }
        FallBackToReceiverIfDeskMissing();
        Changed?.Invoke();
    }

    /// <summary>A module's log query as the daemon's search keys.</summary>
    private static IReadOnlyDictionary<string, string> SearchKeys(LogQuery query)
    {
        var args = new SearchArgs();
        AddSearchKey("call", query.Call, ref args);
        AddSearchKey("band", query.Band, ref args);
        AddSearchKey("mode", query.Mode, ref args);
        if (query.Filters != null)
            foreach (var (k, v) in query.Filters) AddSearchKey(k, v, ref args);
        return args.keys;
    }

    /// <summary>The daemon's rows as log records, inside the query's time window and limit.</summary>
    private static IReadOnlyList<LogRecord> ShapeRecords(List<Dictionary<string, string>> raw, LogQuery query)
    {
        var records = raw.Select(r => new LogRecord(r));
        if (query.From is { } from) records = records.Where(r => Start(r) is not { } t || t >= from);
        if (query.To is { } to) records = records.Where(r => Start(r) is not { } t || t <= to);
        return records.Take(Math.Max(0, query.Limit)).ToList();

        static DateTimeOffset? Start(LogRecord r)
            => DateTimeOffset.TryParseExact(r["qso_date"] + r["time_on"].PadRight(6, '0')[..6], "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;
    }

    /// <summary>Fills name, QTH, grid, country and state from the local callbook where the QSO leaves them blank.</summary>
    internal void AttachLocalCallbook(Dictionary<string, string> adif)
    {
        if (!adif.TryGetValue("call", out var call) || call.Length == 0) return;
        var found = CallbookLookup.Local(call);
        foreach (var (field, key) in new[] { ("name", "name"), ("qth", "qth"), ("gridsquare", "grid"), ("country", "country"), ("state", "state") })
            if ((!adif.TryGetValue(field, out var have) || have.Length == 0)
                && found.TryGetValue(key, out var value) && value is string text && text.Length > 0)
                adif[field] = text;
    }

    /// <summary>The modules' structured QSO, as ADIF to the log engine.</summary>
    internal async Task<LogResult> WriteQsoAsync(QsoDraft qso)
    {
        if (_logOff) return LogResult.Off("LOG is off");
        var adif = HamLogClient.FieldsFrom(new LoggedQso
        {
            StartUtc = qso.StartUtc, EndUtc = qso.EndUtc, DxCall = qso.Call, FreqHz = (ulong)Math.Max(0, qso.FreqHz),
            Mode = qso.Mode, RstSent = qso.RstSent, RstRcvd = qso.RstRcvd, DxGrid = qso.Grid, Name = qso.Name,
            Qth = qso.Qth, Comments = qso.Comment, TxPower = qso.TxPower, PropMode = qso.PropMode,
        }, EffectiveMyCall(), EffectiveMyGrid());
        AttachLocalCallbook(adif);
        var text = await _hamlog.LogAsync(adif).ConfigureAwait(false);
        // "" means stored, and sent when the daemon peer is on; without the peer, or with the queue
        // marker, the QSO waits in the local book for the daemon.
        var status = text == HamLogClient.QueuedLocal ? LogStatus.Queued
            : text.Length > 0 ? LogStatus.Failed
            : _hamlog.PeerEnabled ? LogStatus.Written : LogStatus.Queued;
        return new LogResult(status, text);
    }

    /// <summary>What a contact would add to the station's awards.</summary>
    internal LogNeed NeededFor(string call, string? band, string? mode, string? grid)
    {
        if (!_hamlog.MemoryReady) return LogNeed.None;
        var entity = LogEngineHost.Entity(call);
        return new LogNeed
        {
            Ready = true,
            Entity = entity,
            NewEntity = entity.Length > 0 && !_hamlog.HasEntity(entity),
            NewBand = entity.Length > 0 && band is { Length: > 0 } && !_hamlog.HasBand(entity, band),
            NewSlot = entity.Length > 0 && band is { Length: > 0 } && mode is { Length: > 0 } && !_hamlog.HasSlot(entity, band, mode),
            NewGrid = grid is { Length: >= 4 } && band is { Length: > 0 } && mode is { Length: > 0 }
                      && !_hamlog.HasGrid(grid[..4], band, mode),
            NewCall = !_hamlog.HasCall(call),
            Lotw = _hamlog.IsLotw(call),
        };
    }

    /// <summary>A callsign through the log engine's lookup.</summary>
    internal async Task<CallbookEntry?> LookupCallAsync(string call)
    {
        var text = await _hamlog.LookupAsync(call).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) return null;
            return new CallbookEntry
            {
                Call = Js(root, "call", call),
                Name = Js(root, "name", ""),
                Qth = Js(root, "qth", ""),
                Grid = Js(root, "grid", ""),
                Country = Js(root, "country", ""),
                State = Js(root, "state", ""),
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The station picked on the map or in a list, as the desk shows it.</summary>
    public (string Call, string Grid, double FreqKhz, string Mode) Dx { get; private set; } = ("", "", 0, "");

    /// <summary>Picks the DX station: the propagation paths point at its grid.</summary>
    private void SelectStation(string call, string grid, string? name, string? country, double freqKhz, string? mode)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        grid = (grid ?? "").Trim().ToUpperInvariant();
        Dx = (call, grid, freqKhz, mode ?? "");
        _prop.Target = StationLocator.TryParse(grid, out var p) ? new LatLon(p.Lat, p.Lon) : null;
        _session.CatFlash = string.Join(" ", new[] { call, name, country }.Where(t => !string.IsNullOrWhiteSpace(t)));
        Changed?.Invoke();
    }

    /// <summary>The flash line under the CAT readout.</summary>
    private sealed class DeskSession
    {
        public string CatFlash { get; set; } = "";
    }

    /// <summary>Which module each desk view shows; "work" is the desk itself.</summary>
    private sealed class DeskChoice
    {
        private readonly ConcurrentDictionary<string, string> _views = new(StringComparer.OrdinalIgnoreCase);

        public string Work => _views.TryGetValue("work", out var id) ? id : "rx";

        public void SetModule(string view, string id) => _views[view ?? ""] = (id ?? "").Trim().ToLowerInvariant();

        /// <summary>How a view is shown ("dock", "pop", ...); "" when never set.</summary>
        public string ViewOf(string view) => _views.TryGetValue(view, out var how) ? how : "";
    }

    /// <summary>The daily technical report: an id, the settings (secrets left out) and a summary, zipped.</summary>
    private static class Telemetry
    {
        public static readonly TimeSpan Every = TimeSpan.FromDays(1);

        public static string NewId() => Guid.NewGuid().ToString("N");

        public static byte[] Build(string dataRoot, IReadOnlyDictionary<string, string> settings, string summary, string id, DateTime utc)
        {
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                Add(zip, "report.txt", "id " + id + "\nutc " + utc.ToString("o", CultureInfo.InvariantCulture)
                                       + "\nversion " + AppInfo.Version + "\ndata " + dataRoot + "\n\n" + summary);
                Add(zip, "settings.txt", string.Join("\n", settings
                    .Where(kv => !Secret(kv.Key))
                    .Select(kv => kv.Key + "=" + kv.Value)));
            }
            return buffer.ToArray();
        }

        private static bool Secret(string key)
            => key.Contains("pass", StringComparison.OrdinalIgnoreCase) || key.Contains("key", StringComparison.OrdinalIgnoreCase)
               || key.Contains("token", StringComparison.OrdinalIgnoreCase) || key.Contains("secret", StringComparison.OrdinalIgnoreCase);

        private static void Add(ZipArchive zip, string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }

        /// <summary>True once one repo took the report.</summary>
        public static async Task<bool> SendAsync(HttpClient client, IReadOnlyList<string> repos, byte[] zip, string id, CancellationToken ct)
        {
            foreach (var repo in repos)
            {
                try
                {
                    using var content = new ByteArrayContent(zip);
                    using var resp = await client.PostAsync(repo.TrimEnd('/') + "/telemetry/" + id, content, ct).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode) return true;
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
            }
            return false;
        }
    }

    internal sealed partial class WorkAudioBus : IAudioBus
    {
        private const int TapMax = 50;
        private readonly CockpitService bya;
        private readonly object _gate = new();
        private readonly object _tapGate = new();
        private readonly Queue<short[]> _tapQ = new();
        private long _tapPeak, _tapDropped, _tapDroppedTotal;
        private long _healthAt, _healthLost, _healthLate, _healthTap, _sinkFaultAt;
        private int _live, _gen;
        private CancellationTokenSource? _cts;
        private CwAudioSession? _audio;
        private IRxSink? _sink;
        private bool _tee;
        private short[] _afScratch = Array.Empty<short>();

        public WorkAudioBus(CockpitService owner) => bya = owner;

        /// <summary>The module that holds the work audio; "" when none.</summary>
        public string Owner { get; private set; } = "";

        public bool IsOpen => _audio?.IsOpen ?? false;

        public bool Hear => !bya.Monitor.Muted;

        public string Attach(string owner, IRxSink sink, bool tee)
        {
            lock (_gate)
            {
                if (Owner.Length > 0 && Owner != owner) return "audio: held by " + Owner;
                Owner = owner;
                _sink = sink;
                _tee = tee;
            }
            BindHearTap();
            StartLoop();
            return "";
        }

        public void Detach(string owner)
        {
            lock (_gate)
            {
                if (Owner != owner) return;
                Owner = "";
                _sink = null;
                _tee = false;
            }
            BindHearTap();
            Stop();
        }

        public string EnsureOpen()
        {
            if (_audio is { IsOpen: true }) return "";
            _audio ??= new CwAudioSession();
            return _audio.TryOpen(bya.RadioAudio, Owner.Length > 0 ? Owner : "work", out var error) ? "" : error;
        }

        public void WriteTx12k(ReadOnlySpan<short> pcm12k) => _audio?.Write12k(pcm12k);

        public void CancelTx() => _audio?.CancelTx();

        /// <summary>Ends the loop and closes the radio audio.</summary>
        public void Stop()
        {
            Interlocked.Exchange(ref _live, 0);
            _cts?.Cancel();
            _audio?.Dispose();
            _audio = null;
        }
    }
}
