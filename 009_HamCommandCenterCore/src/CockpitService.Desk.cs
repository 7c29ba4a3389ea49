/*
 * Serves the window's requests by reading and writing the settings store, then raising Changed
 * after most changes so the desk redraws. The setup page round-trips through SetupJson and
 * ApplySetup. Rig profiles live as one serialized catalog under a single settings key, and each
 * rewrite of that catalog bumps a revision counter. The desk's snapshots are JSON built per pass.
 * Callers bracket a pass with BeginSnapshotPass and EndSnapshotPass so the bytes SnapshotJson adds
 * are timed and reported together.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using HamCommandCenter.Core.Radio;

namespace HamCommandCenter.Core;

// What the window asks of the service: identity and setup, the rig and its profiles, the ribbon's
// values, the desk's surfaces and window, the snapshots, and the log engine's setup.
public sealed partial class CockpitService
{
    /// <summary>
    /// Incremented in SaveProfiles on each catalog write and read through RigProfileRev; a new
    /// value means the profile list was saved again.
    /// </summary>
    private int _rigProfileRev;
    /// <summary>
    /// When true, SnapshotJson answers {"same":true} for a main-view snapshot identical to the
    /// previous one.
    /// </summary>
    private bool _incremental;
    /// <summary>
    /// Holds only "log" or "mosaic", because SetDeskSurface maps any other value to "mosaic".
    /// </summary>
    private string _deskSurface = "mosaic";
    /// <summary>
    /// The last main-view snapshot (view null); pop-out views are never stored here, so they never
    /// answer "same".
    /// </summary>
    private string? _lastSnapshot;

    // ---- identity and setup ----

    public OperatorIdentity Identity
    {
        get
        {
            // Call and grid are re-read from the settings on every get; nothing is cached.
            var call = EffectiveMyCall();
            var grid = EffectiveMyGrid();
            // An unparsable or blank grid leaves the position at 0,0 and makes the identity
            // invalid even with a real callsign.
            var located = StationLocator.TryParse(grid, out var at);
            return new OperatorIdentity
            {
                Callsign = call, Grid = grid,
                Latitude = located ? at.Lat : 0, Longitude = located ? at.Lon : 0,
                Valid = HamCommandCenter.Modules.Callsign.IsReal(call) && located,
            };
        }
    }

    /// <summary>Loads the saved language before the first window text is drawn.</summary>
    public void NeedI18n() => I18n.SetPreference(_settings.Get("ui.lang", "system"));

    public void SetLanguage(string lang)
    {
        // The preference saved is what I18n holds after the set, not the raw argument.
        I18n.SetPreference(lang);
        _settings.Set("ui.lang", I18n.Preference);
        Changed?.Invoke();
    }

    /// <summary>
    /// Parsed with the invariant culture; a missing, unparsable, zero or negative value gives 1.0,
    /// so "1.25" gives 1.25 and "0" gives 1.0.
    /// </summary>
    public double UiScale => double.TryParse(_settings.Get("ui.scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0 ? s : 1.0;

    public event Action? UiScaleChanged;

    /// <summary>The setup page's fields, as it reads them.</summary>
    public string SetupJson()
    {
        var root = AppInfo.DataRoot();
        var (audioIn, audioOut) = RadioAudioDevices;
        // Ports come back as strings, and the hamlog password is never sent: "linked" only tells
        // whether one is stored.
        return JsonSerializer.Serialize(new
        {
            station = new { call = EffectiveMyCall(), name = _settings.Get("identity.name"), grid = EffectiveMyGrid(), alt = _settings.Get("identity.alt") },
            radio = new { host = _rig.Settings.ConnectHost, port = _rig.Settings.ResolvedListenPort().ToString(CultureInfo.InvariantCulture), status = _rig.Rig.StatusText },
            cluster = new { host = _settings.Get("clusterHost", AppInfo.DefaultClusterHost), port = _settings.Get("clusterPort", AppInfo.DefaultClusterPort.ToString(CultureInfo.InvariantCulture)) },
            rbn = new { host = _settings.Get("rbnHost", AppInfo.DefaultRbnHost), port = _settings.Get("rbnPort", AppInfo.DefaultRbnPort.ToString(CultureInfo.InvariantCulture)) },
            hamlog = new
            {
                url = _settings.Get("hamlog.url", AppInfo.DefaultHamLogUrl), host = _settings.Get("hamlog.host"),
                mode = StationLink.Normalize(_settings.Get("hamlog.mode", "local")), user = _settings.Get("hamlog.user"),
                linked = _settings.Get("hamlog.password").Length > 0,
            },
            qrz = new { user = _settings.Get("qrz.user") },
            ft8Audio = new { input = audioIn, output = audioOut },
            psk = new { share = _settings.Get("psk.upload", "1") != "0", age = _settings.Get("psk.minutes", "15") },
            power = new { uri = _settings.Get("power.uri", AppInfo.DefaultPowerUri) },
            maps = new { dataRoot = root, maps = Path.Combine(root, "maps"), tiles = Path.Combine(root, "tiles") },
            desk = new
            {
                tier = _settings.Get(DeskAdapt.SettingTier, "auto"), sat = _settings.Get("desk.sat", "0") == "1",
                expBands = SetupModel.ExperimentalBands(_settings), sixMeters = SetupModel.SixMeters(_settings),
                hud = DeskAdapt.HudLabel(),
            },
        }, JsonOptions);
    }

    /// <summary>Saves the setup page; null when it saved, else why not. Blank passwords keep the stored ones.</summary>
    public string? ApplySetup(JsonElement root)
    {
        // Js yields "" for a missing or non-string field, so every S value is a trimmed string and
        // never null.
        string S(string key) => Js(root, key, "").Trim();
        var call = S("call").ToUpperInvariant();
        var grid = S("grid");
        // Only non-empty values are checked, so blanking the callsign or grid clears it. A
        // rejected value returns before anything is written.
        if (call.Length > 0 && !HamCommandCenter.Modules.Callsign.IsReal(call)) return I18n.TOr("setup.badCall", "Callsign?");
        if (grid.Length > 0 && !StationLocator.TryParse(grid, out _)) return I18n.TOr("setup.badGrid", "Grid locator?");
        var wasValid = Identity.Valid;
        _settings.Set("identity.call", call);
        _settings.Set("identity.grid", grid.ToUpperInvariant());
        _settings.Set("identity.name", S("name"));
        _settings.Set("identity.alt", S("alt"));
        // Each pair maps a setting key to its JSON field; only string-valued fields are written,
        // so an absent field keeps the stored value.
        foreach (var (key, field) in new[]
        {
            ("clusterHost", "dxcHost"), ("clusterPort", "dxcPort"), ("rbnHost", "rbnHost"), ("rbnPort", "rbnPort"),
            ("hamlog.url", "hamUrl"), ("hamlog.host", "hamHost"), ("hamlog.mode", "hamMode"), ("hamlog.user", "hamUser"),
            ("qrz.user", "qrzUser"), ("ft8.audioIn", "ft8AudioIn"), ("ft8.audioOut", "ft8AudioOut"), ("power.uri", "power"),
            (DeskAdapt.SettingTier, "deskTier"),
        })
            if (root.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String) _settings.Set(key, (v.GetString() ?? "").Trim());
        // A blank password keeps the stored one, as the summary says; a typed one replaces it.
        if (S("hamPass").Length > 0) _settings.Set("hamlog.password", S("hamPass"));
        if (S("qrzPass").Length > 0) _settings.Set("qrz.password", S("qrzPass"));
        // Unlike the string fields, a missing or non-boolean flag is saved as its default:
        // pskShare and sixM true, deskSat and expBands false.
        _settings.Set("psk.upload", Js(root, "pskShare", true) ? "1" : "0");
        // A pskMinutes number that fits an int is saved in invariant form; otherwise the stored
        // minutes stay.
        if (root.TryGetProperty("pskMinutes", out var pm) && pm.TryGetInt32(out var minutes)) _settings.Set("psk.minutes", minutes.ToString(CultureInfo.InvariantCulture));
        _settings.Set("desk.sat", Js(root, "deskSat", false) ? "1" : "0");
        _settings.Set(SetupModel.SettingExperimentalBands, Js(root, "expBands", false) ? "1" : "0");
        _settings.Set(SetupModel.SettingSixMeters, Js(root, "sixM", true) ? "1" : "0");
        // Read back from the store, so it sees a deskTier the loop above may just have written.
        DeskAdapt.SetOperatorPreset(_settings.Get(DeskAdapt.SettingTier, "auto"));
        // An empty lang leaves the language as it is.
        if (S("lang").Length > 0) SetLanguage(S("lang"));
        _pskUpload.SetStation(call, grid);
        ApplyStationToFeeds();
        _pskUpload.Enabled = _settings.Get("psk.upload", "1") != "0";
        // Engines start only on the first save that makes the identity valid; resaving an already
        // valid setup does not restart the radio.
        if (!wasValid && Identity.Valid) StartEngines();
        Changed?.Invoke();
        return null;
    }

    public void SelectCluster(string host, int port)
    {
        _settings.Set("clusterHost", host.Trim());
        _settings.Set("clusterPort", port.ToString(CultureInfo.InvariantCulture));
        // RBN host and port come from the settings, and a non-numeric rbnPort falls back to the
        // default.
        _feeds.ConfigureClusters(host.Trim(), port, _settings.Get("rbnHost", AppInfo.DefaultRbnHost), Port("rbnPort", AppInfo.DefaultRbnPort));
        Changed?.Invoke();
    }

    /// <summary>Signs in at the QRZ XML service ("qrz.url") with the typed login: its session key proves it.</summary>
    public async Task<(bool Ok, string Message)> ValidateQrzAsync(string user, string pass)
    {
        // A whitespace-only user is refused; an empty password falls back to the stored one,
        // matching the setup page's rule.
        if (string.IsNullOrWhiteSpace(user)) return (false, I18n.TOr("setup.qrz.needUser", "QRZ: user?"));
        if (pass.Length == 0) pass = _settings.Get("qrz.password");
        var url = _settings.Get("qrz.url", "https://xmldata.qrz.com/xml/current/");
        try
        {
            // User, password and agent are all URL-escaped; the user is trimmed, the password is
            // not.
            var q = url + "?username=" + Uri.EscapeDataString(user.Trim()) + "&password=" + Uri.EscapeDataString(pass) + "&agent=" + Uri.EscapeDataString(AppInfo.UserAgent);
            var xml = XDocument.Parse(await _http.GetStringAsync(q).ConfigureAwait(false));
            // Matches by local name anywhere in the reply, so namespaces don't matter and the
            // first match wins.
            string? Leaf(string name) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            // A non-empty Key element means the login worked; otherwise the Error text, or "no
            // session" when there is none.
            if (Leaf("Key") is { Length: > 0 }) return (true, "QRZ OK");
            return (false, "QRZ: " + (Leaf("Error") ?? "no session"));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
        {
            // Only network failures, timeouts or cancels and malformed XML become messages; other
            // exceptions propagate to the caller.
            return (false, "QRZ: " + e.Message);
        }
    }

    /// <summary>A zip of the settings (secrets left out) and recent logs for support; its path.</summary>
    public string ExportSupportBundle()
        => SupportBundle.Build(AppInfo.DataRoot(), _settings.All(), Path.Combine(AppInfo.DataRoot(), "support"), DateTime.UtcNow, StationSummary());

    // ---- the rig, its profiles and its links ----

    public void SaveRig() => _rig.Save(_settings);

    public void ReloadRadio()
    {
        // Re-reads the rig from the settings, then starts the CAT poll for a configured rig or
        // stops it.
        ApplyRadioFromSettings();
        Changed?.Invoke();
    }

    /// <summary>One connect probe of the saved rig: "CAT OK …" when it answered.</summary>
    public Task<string> TestRadioAsync() => Task.Run(() =>
    {
        // TestConnection is synchronous, so it runs on the thread pool to keep the caller's thread
        // free.
        var probe = _rig.TestConnection();
        return probe.Ok ? "CAT OK " + probe.Summary : probe.Summary;
    });

    public async Task SetRadioPowerAsync(bool on)
    {
        var r = await _cat.SetPowerAsync(on).ConfigureAwait(false);
        // An empty reply from the link shows as "PWR ON" or "PWR OFF".
        _session.CatFlash = r.Length > 0 ? r : on ? "PWR ON" : "PWR OFF";
        Changed?.Invoke();
    }

    public void SetRadioAudioDevices(string? input, string? output)
    {
        // Null is stored as "", and Rewire runs only once radio audio exists.
        _settings.Set("ft8.audioIn", input ?? "");
        _settings.Set("ft8.audioOut", output ?? "");
        _radioAudio?.Rewire();
    }

    /// <summary>
    /// _atrOff and _rotorOff are set at startup from the disabled module set.
    /// </summary>
    public bool AtrModuleOn => !_atrOff;
    public bool RotorModuleOn => !_rotorOff;
    public bool ScuModuleOn => _rig.Settings.ScuOn;
    public bool IcomModuleOn => _rig.Settings.IcomOn;
    public string AtrHost => _rig.Settings.AtrHost;

    public void SetAtrHost(string? host)
    {
        // The trimmed host is saved with the whole rig settings before the link is reconnected or
        // dropped with it.
        _rig.Settings.AtrHost = (host ?? "").Trim();
        SaveRig();
        ApplyAtrLink();
    }

    public void ApplyAtrTuner() => ApplyAtrLink();

    /// <summary>
    /// The newest frame from the scope hub, or null when it has none.
    /// </summary>
    public RfScopeFrame? RfScope => _scopeHub.Latest;

    public int RigProfileRev => _rigProfileRev;

    /// <summary>
    /// Parsed from the stored catalog on each read; no copy is kept.
    /// </summary>
    public string ActiveRigProfileId => RigProfileBook.Parse(_settings.Get(RigProfileBook.CatalogKey)).Active;

    public IReadOnlyList<RigProfileChoice> RigProfileChoices()
        => RigProfileBook.Parse(_settings.Get(RigProfileBook.CatalogKey)).Items.Select(p => new RigProfileChoice(p.Id, p.Name)).ToList();

    /// <summary>With no saved profile, the radio as it is set up becomes the first one.</summary>
    public void EnsureRigProfiles()
    {
        // The label comes from the current rig; if it is empty or too long, SaveRigProfileAs
        // returns a message and nothing is saved.
        if (RigProfileChoices().Count == 0) SaveRigProfileAs(RigProfileBook.Label(_rig.Settings));
    }

    /// <summary>Saves the radio's keys under a name (replacing a profile of that name); "" or why not.</summary>
    public string SaveRigProfileAs(string name)
    {
        name = (name ?? "").Trim();
        // Example: a name of only spaces trims to "" and is refused.
        if (name.Length == 0 || name.Length > RigProfileBook.MaxName) return I18n.TOr("radio.preset.noName", "Name?");
        // The rig's keys are written to the store first, because Capture reads them from there.
        SaveRig();
        var (items, _) = RigProfileBook.Parse(_settings.Get(RigProfileBook.CatalogKey));
        // Names match case-insensitively, so saving "home" over "Home" reuses that profile and its
        // Id.
        var profile = items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? new RigProfile { Name = name };
        profile.Identity = RigProfileBook.Identity(_rig.Settings);
        profile.Values = RigProfileBook.Capture(_settings.All());
        if (!items.Contains(profile)) items.Add(profile);
        // The saved profile becomes the active one.
        SaveProfiles(items, profile.Id);
        return "";
    }

    /// <summary>Restores a profile's keys and reloads the radio.</summary>
    public bool TryActivateRigProfile(string id)
    {
        var (items, _) = RigProfileBook.Parse(_settings.Get(RigProfileBook.CatalogKey));
        if (items.FirstOrDefault(p => p.Id == id) is not { } profile) return false;
        // Only the profile's own keys are overwritten; settings it did not capture keep their
        // values.
        foreach (var (key, value) in profile.Values) _settings.Set(key, value);
        SaveProfiles(items, id);
        ReloadRadio();
        return true;
    }

    public string DeleteRigProfile(string id)
    {
        var (items, active) = RigProfileBook.Parse(_settings.Get(RigProfileBook.CatalogKey));
        // RemoveAll returns how many went; zero means the id was unknown.
        if (items.RemoveAll(p => p.Id == id) == 0) return I18n.TOr("radio.preset.gone", "No such profile");
        // Deleting the active profile makes the first remaining one active, or "" when the list is
        // now empty.
        SaveProfiles(items, active == id ? items.FirstOrDefault()?.Id ?? "" : active);
        return "";
    }

    private void SaveProfiles(List<RigProfile> items, string active)
    {
        _settings.Set(RigProfileBook.CatalogKey, RigProfileBook.Serialize(items, active));
        // Interlocked, since the revision may be read from other threads.
        Interlocked.Increment(ref _rigProfileRev);
        Changed?.Invoke();
    }

    /// <summary>
    /// A tune from the desk: the module on the desk moves the dial; with no module there, or one that
    /// does not tune, the rig is tuned directly.
    /// </summary>
    internal void TuneFromDesk(JsonElement root) => _ = Task.Run(async () =>
    {
        // The desk's module gets the tune first; the rig is tuned directly only when that failed
        // and no such module is loaded or it reports "tune" as unknown.
        var reply = await Modules.HandleAsync(DeskModuleId, "tune", root).ConfigureAwait(false);
        if (reply.Failed && (Modules.Find(DeskModuleId) is null || IsUnknownOp(reply, "tune")))
        {
            // An hz that isn't a positive whole number ends as the message "tune: hz?" with no CAT
            // call.
            var hz = root.TryGetProperty("hz", out var h) && h.TryGetInt64(out var v) ? v : 0;
            var mode = Js(root, "mode", "").ToUpperInvariant();
            var r = hz > 0 ? await _cat.TuneAsync(hz, mode).ConfigureAwait(false) : "tune: hz?";
            // An empty reply shows mode and kHz: 14074000 Hz in "usb" gives "USB 14074.000", and
            // with no mode the Trim leaves "14074.000".
            _session.CatFlash = r.Length > 0 ? r : (mode + " " + (hz / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)).Trim();
        }
        else _session.CatFlash = reply.Failed ? reply.Error : reply.Flash;
        // Raised after either path, once the flash line is set.
        Changed?.Invoke();
    });

    // ---- the ribbon ----

    /// <summary>The rig is linked and powered on, as the link last set or read its power.</summary>
    public bool CatOn => _cat.Connected && _cat.PowerOn;
    /// <summary>
    /// Connected, it shows MHz to three places and the mode, e.g. 7074000 Hz gives "7.074 " plus
    /// the mode; otherwise the rig's translated status.
    /// </summary>
    public string CatLabel => _cat.Connected
        ? (_cat.FreqHz / 1e6).ToString("0.000", CultureInfo.InvariantCulture) + " " + _cat.Mode
        : RigParamSets.StatusTextI18n(_rig.Rig.Status);
    public string RigLinkKind => _rig.Settings.Link.ToUpperInvariant();
    /// <summary>
    /// Falls back to the work view's module id, upper-cased, so "rx" shows as "RX".
    /// </summary>
    public string RibbonMode => _cat.Mode.Length > 0 ? _cat.Mode : _ops.Work.ToUpperInvariant();
    public bool RibbonTransmitting => _cat.PttOn;
    // The solar and propagation cells stay blank: no solar-index or propagation fetcher is part of this program (README).
    public string GridConditions => "";
    public string PropConditions => "";
    public bool DxLive => _feeds.Dxc.Connected;
    public string WorkModule => DeskModuleId;
    /// <summary>
    /// The log surface wins over a docked map; otherwise "".
    /// </summary>
    public string DeskAux => _deskSurface == "log" ? "log" : MapModule == "dock" ? "map" : "";
    public bool LogSurfaceOn => _deskSurface == "log";
    public string MapModule => _ops.ViewOf("map");

    public void SetDeskSurface(string surface)
    {
        // Any value but "log" gives "mosaic".
        _deskSurface = surface == "log" ? "log" : "mosaic";
        Changed?.Invoke();
    }

    public void CloseLogDesk() => SetDeskSurface("mosaic");

    /// <summary>
    /// Sets the cluster view's mode back to "dock".
    /// </summary>
    public void CloseClusterDesk() => SetModule("cluster", "dock");

    // ---- the window ----

    public void SaveDeskWindow(string mode, int x, int y, double w, double h)
        => _settings.Set("desk.window", string.Join(',', mode, x, y,
            w.ToString("0", CultureInfo.InvariantCulture), h.ToString("0", CultureInfo.InvariantCulture)));

    public bool TryGetDeskWindow(out string mode, out int x, out int y, out double w, out double h)
    {
        // Every out value is assigned first, so each failure path returns defined values.
        mode = ""; x = y = 0; w = h = 0;
        var parts = _settings.Get("desk.window").Split(',');
        // Exactly five comma-separated parts, mode first, as SaveDeskWindow writes them with width
        // and height rounded to whole numbers.
        if (parts.Length != 5) return false;
        mode = parts[0];
        var inv = CultureInfo.InvariantCulture;
        // False when any number fails to parse or the size isn't positive; mode may already be
        // filled then.
        return int.TryParse(parts[1], out x) && int.TryParse(parts[2], out y)
               && double.TryParse(parts[3], NumberStyles.Float, inv, out w) && double.TryParse(parts[4], NumberStyles.Float, inv, out h)
               && w > 0 && h > 0;
    }

    /// <summary>The native window the radio audio and dialogs belong to.</summary>
    public IntPtr HostWindow { get; private set; }

    public void BindHostWindow(IntPtr handle) => HostWindow = handle;

    // ---- snapshots ----

    public void UseIncrementalSnapshots(bool on) => _incremental = on;

    /// <summary>
    /// Time and byte count of one snapshot pass; SnapshotJson adds to _passBytes.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _pass = new();
    private int _passBytes;

    /// <summary>Times one push of snapshots, for the desk's performance readout.</summary>
    public void BeginSnapshotPass()
    {
        // Must run before the pass's SnapshotJson calls, or bytes from the previous pass are
        // reported too.
        _passBytes = 0;
        _pass.Restart();
    }

    /// <summary>
    /// Reports the elapsed milliseconds and bytes since BeginSnapshotPass under "main".
    /// </summary>
    public void EndSnapshotPass() => DeskPerf.NoteBuild(_pass.ElapsedMilliseconds, _passBytes, "main");

    /// <summary>The station as the desk's panes see it this pass.</summary>
    private StationState Station()
    {
        // Identity is built once here and shared by the station's fields.
        var id = Identity;
        // With a metering ATR, its SWR and forward power replace the CAT readings; ALC and
        // compression always come from CAT.
        var atr = AtrMetersLive ? _atr : null;
        return new StationState
        {
            Call = id.Callsign, Grid = id.Grid, Lat = id.Latitude, Lon = id.Longitude, IdentityOk = id.Valid,
            Freq = _cat.FreqHz, Band = Geo.BandName(_cat.FreqHz / 1000d), Mode = _cat.Mode, Dx = Dx.Call, DxGrid = Dx.Grid,
            Tx = _cat.PttOn, CatKind = RigLinkKind, CatHost = _rig.Settings.ConnectHost, CatOn = _cat.Connected,
            CatHz = _cat.FreqHz, FreqB = _cat.TxHz, CatStatus = _rig.Rig.StatusText, Cat = CatLabel,
            Tuner = AtrModuleOn && _atr != null ? AtrPttOwner : "", TunerOn = _atr is { Inline: true },
            RigMode = _cat.Mode, Passband = _cat.PassbandHz, RigName = _rig.Settings.RigTypeName,
            MetersHave = _cat.Connected, MetersLive = _cat.PttOn || atr != null,
            Swr = atr?.Swr ?? _cat.Swr, Po = atr?.FwdWatts ?? _cat.PoWatts, Alc = _cat.Alc, Comp = _cat.Comp,
            RxVu = RadioRxLevel.Vu, RxGainDb = RadioRxLevel.GainDb,
            Mem = MemoryPanel(), Sdr = (_scuLink as HamCommandCenter.Core.Radio.Sdr.SdrDoor)?.State(),
            ScopeSrc = ScopeSourceName,
        };
    }

    /// <summary>The desk's picture of the station; a pop-out asks for its own view.</summary>
    public string SnapshotJson(string? view = null)
    {
        // Built once so identity and radio describe the same moment.
        var station = Station();
        var json = DeckSnapshotProjector.ToJson(new
        {
            view = view ?? "",
            identity = DeckSnapshotProjector.Identity(station),
            radio = DeckSnapshotProjector.Radio(station),
            desk = new { status = DeskStatus, flash = _session.CatFlash, surface = _deskSurface, work = WorkModule },
            modules = ModulesSnapshot(),
            live = ModuleLiveJson(),
            spots = _cluster.Spots.Values.OrderByDescending(s => s.Utc).Take(DeskAdapt.SpotCap())
                .Select(s => new { call = s.Callsign, khz = s.FrequencyKhz, mode = s.Mode, spotter = s.Spotter, utc = s.Utc, comment = s.Comment }),
            log = new { status = HamLogHost.Shared.Status, alive = HamLogHost.Shared.Alive, local = SafeCount() },
            update = UpdateSnapshot(),
            map = MapSnapshot(),
            psk = new { links = _psk.State.Links },
            lang = I18n.Code,
        });
        // An incremental pass answers "same" when nothing changed since the last one.
        if (_incremental && view is null && json == _lastSnapshot) return """{"same":true}""";
        // The comparison is on the whole string, so any change anywhere, even in spot order, sends
        // the full snapshot.
        if (view is null) _lastSnapshot = json;
        DeskAdapt.NoteSnapBytes(json.Length);
        // Reached only for full snapshots; a "same" answer returns earlier and adds no bytes.
        _passBytes += json.Length;
        return json;
    }

    /// <summary>The map view's great-circle paths from the station to the DX picked: short and long path.</summary>
    private object MapSnapshot()
    {
        // A station with no parsable grid passes null, and the paths come from _prop, whose target
        // SelectStation sets.
        var (path, longPath) = MapModel.Paths(_prop, StationLocator.TryParse(EffectiveMyGrid(), out var at) ? new LatLon(at.Lat, at.Lon) : null);
        return new { path, longPath };
    }

    /// <summary>
    /// ok is always true here; modules is 0 when no module host exists yet.
    /// </summary>
    public string HealthJson() => JsonSerializer.Serialize(new
    {
        ok = true,
        version = AppInfo.Version,
        cat = _cat.Connected,
        rig = _rig.Rig.Status.ToString(),
        log = new { status = HamLogHost.Shared.Status, alive = HamLogHost.Shared.Alive, url = HamLogHost.Shared.Url },
        modules = _moduleHost?.Manifests.Count ?? 0,
    }, JsonOptions);

    // ---- the log engine ----

    public string HamLogWebUrl => HamLogHost.Shared.Url.Length > 0 ? HamLogHost.Shared.Url : _settings.Get("hamlog.url", AppInfo.DefaultHamLogUrl);

    /// <summary>Opens the daemon's own setup page in the browser; "" or why not.</summary>
    public string OpenHamLogSetup(string? section)
    {
        // Trailing slashes are trimmed and one added; a non-blank section adds "#" and its escaped
        // text, so "a b" becomes "#a%20b".
        var url = HamLogWebUrl.TrimEnd('/') + "/" + (string.IsNullOrWhiteSpace(section) ? "" : "#" + Uri.EscapeDataString(section));
        return AppInfo.TryOpenUri(url) ? "" : "cannot open " + url;
    }

    /// <summary>The typed login against the daemon: "" when it answers.</summary>
    public async Task<string> TestHamLogFromSetupAsync(JsonElement login)
    {
        var url = Js(login, "url", "");
        // A blank url tests against the daemon's current address.
        if (url.Length == 0) url = HamLogWebUrl;
        // A throwaway client disposed after the probe, so the live log engine's login is left
        // untouched.
        using var probe = new HamLogClient(_cache);
        probe.Configure(url, Js(login, "user", ""), Js(login, "pass", ""), peer: true);
        return await probe.ProbeAuthAsync().ConfigureAwait(false);
    }

    public string ImportLocalAdif(string path)
    {
        var text = _hamlog.ImportLocalAdif(path);
        // Changed is raised once the import returns.
        Changed?.Invoke();
        return text;
    }

    /// <summary>Fills blank name, QTH and grid of the local book's QSOs from the callbook; how many it filled.</summary>
    public Task<string> EnrichLocalLogCallbookAsync() => Task.Run(() =>
    {
        var filled = 0;
        foreach (var fields in _cache.AllStationFields(0))
        {
            // Copied into a case-insensitive map so the callbook lookup finds "call" in any case,
            // and the cached row itself is not changed.
            var copy = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
            var before = copy.Count(kv => kv.Value.Length > 0);
            AttachLocalCallbook(copy);
            // AttachLocalCallbook fills only blanks, so a row is written only when its count of
            // non-empty fields rose.
            if (copy.Count(kv => kv.Value.Length > 0) == before) continue;
            // The same key the log engine stored the QSO under, so the row is updated in place.
            _cache.UpsertStationQso(AdifIo.KeyFor(copy), copy, false);
            // Counts QSOs, not fields: one filled with name and grid counts once.
            filled++;
        }
        return I18n.T("log.enriched", filled);
    });
}

/// <summary>A saved radio profile as the pickers list it.</summary>
public sealed record RigProfileChoice(string Id, string Name)
{
    /// <summary>
    /// Pickers that display items by ToString show the profile's name.
    /// </summary>
    public override string ToString() => Name;
}
