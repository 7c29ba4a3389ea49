using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Core.Modules;
using HamCommandCenter.Core.Radio;
using HamCommandCenter.Core.Radio.Sdr;
using HamCommandCenter.Core.Update;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

public sealed partial class CockpitService : IDisposable
{
    public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly string[] WorkModes = { "CW", "CWR", "RTTY", "RTTYR" };

    /// <summary>Switch a module on/off; it applies from the next start. The module files never move.</summary>
    public void SetModuleOn(string id, bool on)
    {
        // An empty module root means modules are built in, so there is nothing on disk to switch.
        if (_userModuleRoot.Length == 0) return; // built-ins are compile-time registrations
        ModulePackages.SetEnabled(_userModuleRoot, id, on);
        _moduleLog.Write($"module {id} {(on ? "on" : "off")} at next start");
    }

    /// <summary>Install a module from a package on disk; it activates at next start.</summary>
    public ModuleManifest InstallModulePackage(string path)
    {
        if (_userModuleRoot.Length == 0)
            throw new InvalidOperationException("modules are not loaded from folders");
        var installed = ModulePackages.Install(path, _userModuleRoot, "3.0.45");
        // A fresh install is marked enabled so it activates at the next start without a separate
        // switch.
        ModulePackages.SetEnabled(_userModuleRoot, installed.Manifest.Id, true);
        _moduleLog.Write($"module {installed.Manifest.Id} {installed.Manifest.Version} staged from {Path.GetFileName(path)}");
        return installed.Manifest;
    }

    public void RemoveModule(string id)
    {
        ModulePackages.Remove(_userModuleRoot, id);
        _moduleLog.Write($"module {id} removed at next start");
    }

    /// <summary>The desk module every panel uses; phone work maps to the SSB desk.</summary>
    public string DeskModuleId => _ops.Work == "phone" ? "ssb" : _ops.Work;
    private sealed class OffBook : ILogBook
    {
        public static readonly OffBook Instance = new OffBook();
        private static string Off => I18n.T("log.moduleOff", "LOG is off (SETUP, Modules): QSO not logged");
        public bool Ready => false;
        public Task<string> LogAsync(IReadOnlyDictionary<string, string> adif, CancellationToken ct = default)
            => Task.FromResult(Off);
        public Task<LogResult> WriteAsync(QsoDraft qso, CancellationToken ct = default)
            => Task.FromResult(LogResult.Off(Off));
        public bool Worked(string call, string? band = null, string? mode = null) => false;
        public LogNeed Needed(string call, string? band = null, string? mode = null, string? grid = null)
            => LogNeed.None;
        public Task<CallbookEntry?> LookupAsync(string call, CancellationToken ct = default)
            => Task.FromResult<CallbookEntry?>(null);
        public IReadOnlyList<LoggedContact> Recent(int max = 20) => Array.Empty<LoggedContact>();
    }

    public void ApplyModuleMessage(JsonElement root)
        => RunModuleOp(Js(root, "mod", ""), Js(root, "op", ""), root);

    /// <summary>Runs a module op in the background and shows its reply as the CAT flash.</summary>
    private void RunModuleOp(string id, string op, JsonElement root)
        => _ = Task.Run(async () =>
        {
            var reply = await Modules.HandleAsync(id, op, root).ConfigureAwait(false);
            // A failure always wins over a flash; an empty flash leaves the CAT flash as it was,
            // but Changed is raised either way.
            if (reply.Failed) _session.CatFlash = reply.Error;
            else if (reply.Flash.Length > 0) _session.CatFlash = reply.Flash;
            Changed?.Invoke();
        });

    /// <summary>What the desktop reads to know which panel is showing.</summary>
    private object ModulesSnapshot()
    {
        // Without a module host only the desk id is reported; with one, the active module is
        // synced to the desk before the snapshot is taken.
        if (_moduleHost == null) return new { desk = DeskModuleId };
        _moduleHost.SyncActive(DeskModuleId, ActivationReason.Desk);
        return _moduleHost.Snapshot();
    }

    public RadioIq Iq => _iq ??= new RadioIq();

    public RadioAf Af => _af ??= new RadioAf(
        () => RadioAudio,
        () => _rig.Settings.UsesRemoteDoor && _scuLink != null,
        tap => Monitor.SetAfTap(tap));

    public RadioAudio RadioAudio => _radioAudio ??= NewRadioAudio();
    private RadioAudio NewRadioAudio() => new RadioAudio(
        () => _rig.Settings.UsesRemoteDoor
            ? (_scuLink != null ? new ScuFt8Audio(_scuLink) : new DoorPendingAudio())
            : Ft8AudioIoFactory.Create(_settings.Get("ft8.audioIn"),
                                       _settings.Get("ft8.audioOut")))
    {
        Log = text => _moduleLog.Write(text),
        KeyHolder = () => Modules.Ptt.Owner,
        CardPercent = () => Ft8AudioLevel.RadioCodecPercent(_rig.Settings.RigTypeName)
    };

    /// <summary>The honest name of the picture on screen, for diagnostics.</summary>
    private string ScopeSourceName => RigScopeProfile.SourceId(RigScopeProfile.Resolve(_rig.Settings));

    /// <summary>Recent, mapped bin window for console drawing — null when nothing fresh.</summary>
    private ScopeLine? ScopeLatest()
    {
        var f = _scopeHub.Latest;
        // A frame older than three seconds counts as stale and yields null, so the console stops
        // drawing a frozen scope instead of showing old bins.
        if (f == null || DateTime.UtcNow.Ticks - f.UtcTicks > TimeSpan.FromSeconds(3).Ticks) return null;
        return new ScopeLine(f.CenterHz, f.SpanHz, f.LowHz, f.HighHz, f.Level,
            new DateTimeOffset(f.UtcTicks, TimeSpan.Zero));
    }

    internal RadioMonitor Monitor => _monitor ??= new RadioMonitor(this);

    /// <summary>True when this operating position is muted.</summary>
    public bool RadioMuted => Monitor.Muted;

    /// <summary>One radio message — the native screen's voice, the phone's desk.</summary>
    public void ApplyRadioMessage(JsonElement root)
    {
        string op = Js(root, "op", "").ToLowerInvariant();
        if (op == "swr-limit")
        {
            double v = root.TryGetProperty("value", out var sv) && sv.TryGetDouble(out var d)
                ? d : SwrLimitDefault;
            // A value of zero or below turns the guard off and is stored as 0.0; anything else is
            // held to 1.5..10, so 0.8 becomes 1.5 and 25 becomes 10. A missing or non-numeric
            // value falls back to SwrLimitDefault before this step.
            v = v <= 0 ? 0 : Math.Clamp(v, 1.5, 10);   // 0 = off, otherwise 1.5..10
            var iv = CultureInfo.InvariantCulture;
            // The invariant culture keeps the stored limit as "2.5" on every locale, so it reads
            // back the same whatever the system decimal separator is.
            _settings.Set(SwrLimitKey, v.ToString("0.0", iv));
            _session.CatFlash = v <= 0 ? "SWR guard off" : "SWR limit " + v.ToString("0.0", iv);
            Changed?.Invoke();
            return;
        }
        // Mode and width run off the calling thread because the CAT calls await the rig; the flash
        // and Changed are raised from that background task once the rig answers.
        if (op == "mode" || op == "width") { _ = Task.Run(async () =>
        {
            string r; string want;
            if (op == "mode")
            {
                want = Js(root, "mode", "").ToUpperInvariant();
                r = await _cat.SetPhoneModeAsync(want).ConfigureAwait(false);
            }
            else
            {
                // A missing, non-integer or non-positive width never reaches the rig; the flash
                // then reads "BW?".
                int hz = root.TryGetProperty("width", out var wv) && wv.TryGetInt32(out var n)
                    ? n : 0;
                r = hz > 0 ? await _cat.SetPassbandAsync(hz).ConfigureAwait(false)
                           : "BW?";
                want = "BW " + hz;
            }
            // With no rig there is nothing to confirm: say what was asked, not a false failure.
            _session.CatFlash = string.IsNullOrEmpty(r) ? want : r;
            Changed?.Invoke();
        }); return; }
        if (op == "mem") { ApplyMemMessage(root); return; }
        // The door's own tuning surface: drives the live SDR directly so the operator hears
        // the result at once; the choice is kept for the next launch.
        if (op == "sdr" && _scuLink is SdrDoor sdr) { ApplySdrPanel(sdr, root); return; }
        if (op == "rxgain")
        {
            // A missing or non-integer "db" keeps the current gain, so the step below only
            // re-saves and re-shows the present value.
            RadioRxLevel.GainDb = root.TryGetProperty("db", out var gv) && gv.TryGetInt32(out var g)
                ? g : RadioRxLevel.GainDb;
            _settings.Set("radio.rxGain",
                RadioRxLevel.GainDb.ToString(CultureInfo.InvariantCulture));
            _session.CatFlash = "RX IN " + (RadioRxLevel.GainDb > 0 ? "+" : "")
                                         + RadioRxLevel.GainDb + " dB";
            Changed?.Invoke();
            return;
        }
        // Any op not matched above is dropped here without a flash.
        if (!op.Equals("mute", StringComparison.OrdinalIgnoreCase)) return;
        // A missing "on" property means mute; only an explicit JSON false unmutes. A string
        // "false" or a number still mutes.
        bool on = !root.TryGetProperty("on", out var onv) || onv.ValueKind != JsonValueKind.False;
        Monitor.SetMuted(on);
        _session.CatFlash = on ? I18n.T("radio.muted", "MUTE") : I18n.T("radio.unmuted", "AF ON");
        Changed?.Invoke();
    }

    /// <summary>Drive the dongle's own controls from the voice panel.</summary>
    private void ApplySdrPanel(SdrDoor sdr, JsonElement root)
    {
        string key = Js(root, "key", "").ToLowerInvariant();
        bool has = root.TryGetProperty("value", out var val);
        bool On() => has && val.ValueKind == JsonValueKind.True;
        double Num() => has && val.TryGetDouble(out var d) ? d : 0;
        var inv = CultureInfo.InvariantCulture;
        string note;
        switch (key)
        {
            case "gain":
                // The gain in the setting is kept in tenths of a dB as returned by the dongle, so
                // a value of 287 is shown as "GAIN 28.7 dB".
                int db = sdr.SetGainDb(Num());
                _rig.Settings.SdrGain = db;                                      // tenths of a dB
                _settings.Set("rig.sdrGain", db.ToString(inv));
                note = "GAIN " + (db / 10.0).ToString("0.0", inv) + " dB";
                break;
            case "auto":
                sdr.SetAutoGain(On());
                var s = sdr.State();
                // -1 in the gain setting stands for automatic gain; a manual gain of 28.7 dB is
                // stored as 287.
                _rig.Settings.SdrGain = s.Auto ? -1 : (int)Math.Round(s.GainDb * 10);
                _settings.Set("rig.sdrGain", _rig.Settings.SdrGain.ToString(inv));
                note = On() ? "GAIN AUTO" : "GAIN " + s.GainDb.ToString("0.0", inv) + " dB";
                break;
            case "agc":                                              // RTL2832U hardware AGC
                sdr.SetRtlAgc(On());
                _rig.Settings.SdrAgc = On();
                _settings.Set("rig.sdrAgc", On() ? "1" : "0");
                note = "RTL AGC " + (On() ? "ON" : "OFF");
                break;
            case "biast":                                            // antenna bias-t power
                bool accepted = sdr.SetBiasTee(On());
                // The setting follows the request even when the dongle refuses bias-t, so the
                // choice is kept for a later dongle; only the flash tells the two apart.
                _rig.Settings.SdrBiasT = On();
                _settings.Set("rig.sdrBiasT", On() ? "1" : "0");
                note = accepted ? "BIAS-T " + (On() ? "ON" : "OFF")
                                : "BIAS-T: not on this dongle";
                break;
            case "ppm":                                              // frequency correction
                int ppm = (int)Math.Round(Num());
                // The dongle is handed the unclamped value while the stored setting is held to
                // -200..200, so a request of 350 is saved as 200.
                sdr.SetPpm(ppm);
                _rig.Settings.SdrPpm = Math.Clamp(ppm, -200, 200);
                _settings.Set("rig.sdrPpm", _rig.Settings.SdrPpm.ToString(inv));
                note = "PPM " + _rig.Settings.SdrPpm.ToString(inv);
                break;
            // Unknown keys return before the flash, so they leave neither a message nor a Changed
            // event.
            default: return;
        }
        _session.CatFlash = note;
        Changed?.Invoke();
    }
    /// <summary>Status text shown on the desk.</summary>
    public string DeskStatus
    {
        get
        {
            // A radio fault clears itself as soon as the rig is back behind the door. Until
            // then the text stays — but only while the trouble actually holds.
            if (_radioTrouble != null && _scuLink is { Connected: true })
                if (_workBus is null || _workBus.IsOpen || _workBus.Owner.Length == 0)
                    ClearRadioTrouble();
            return _deskStatus ?? "";
        }
    }
    public void SetDeskStatus(string text) => _deskStatus = text ?? "";
    /// <summary>
    /// The rig could not explain its own refusal. Unlike DeskStatus this survives the next
    /// work-mode switch: a mode pick must not wipe out "the radio is off".
    /// </summary>
    internal void SetRadioTrouble(string text)
    {
        if (text == null) text = "";
        // Trouble is kept apart from the desk status so ClearRadioTrouble can tell whether the
        // desk still shows it.
        _radioTrouble = text;
        _deskStatus = text;
    }

    /// <summary>The rig answers again; drop the trouble text if it is still showing.</summary>
    internal void ClearRadioTrouble()
    {
        string? old = _radioTrouble;
        if (old == null) return;
        _radioTrouble = null;
        // The desk text is blanked only if it still holds the trouble text; a newer status set
        // since then stays.
        if (ReferenceEquals(_deskStatus, old) || _deskStatus == old) _deskStatus = "";
    }

    /// <summary>The owner asked to close the whole application.</summary>
    public event Action? ExitRequested;

    // New work waiting for the operator: one banner on the desk, pushed the moment it
    // appears (background check or manual) — no one has to go hunting for updates.
    public UpdateService Updates => _updates
        ??= new UpdateService(InstalledModules, UpdateRepos, text => _moduleLog.Write(text));

    /// <summary>What is loaded right now → the updater tells it apart from a missing module.</summary>
    private IReadOnlyList<(string Id, string Name, string Version)> InstalledModules()
    {
        // Any failure while reading the manifests gives an empty list rather than stopping the
        // updater.
        try { return Modules.Manifests.Select(m => (m.Id, m.Name, m.Version)).ToList(); }
        catch { return Array.Empty<(string, string, string)>(); }
    }

    private IReadOnlyList<string> UpdateRepos()
    {
        string configured = _settings.Get("update.url");
        // A comma list in update.url replaces the default repos; blank entries and surrounding
        // spaces are dropped, so "a, ,b" gives two repos.
        return configured.Length > 0
            ? configured.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : UpdateService.DefaultRepos;
    }

    /// <summary>
    /// The background loop: first look after 90 seconds, then every 30 minutes. It asks
    /// only, so the operator keeps deciding when and if. A failed check stays invisible —
    /// no network is not a fault.
    /// </summary>
    public void StartBackground()
    {
        // A second call is ignored, so only one background loop ever runs and the Changed relay is
        // wired once.
        if (_backgroundCts != null) return;
        _backgroundCts = new CancellationTokenSource();
        var ct = _backgroundCts.Token;
        Updates.Changed += () => Changed?.Invoke();
        _ = Task.Run(async () =>
        {
            // A cancel during the first 90 second wait ends the loop before any check runs.
            try { await Task.Delay(TimeSpan.FromSeconds(90), ct).ConfigureAwait(false); }
            catch { return; }
            while (!ct.IsCancellationRequested)
            {
                // Each step has its own catch so a failed update check still lets telemetry run,
                // and neither stops the next 30 minute beat.
                try { await Updates.CheckAsync(false, ct).ConfigureAwait(false); }
                catch { /* rate-limited, network gone — asked again next beat */ }
                try { await SendTelemetryIfDueAsync(ct).ConfigureAwait(false); }
                catch { /* telemetry never blocks the station */ }
                // Cancellation during the pause ends the loop; it is the only way out besides the
                // token check.
                try { await Task.Delay(TimeSpan.FromMinutes(30), ct).ConfigureAwait(false); }
                catch { break; }
            }
        }, ct);
    }

    /// <summary>
    /// One daily technical report while telemetry is on (the default). It is sent only
    /// when the last successful report is older than the telemetry interval.
    /// </summary>
    private async Task SendTelemetryIfDueAsync(CancellationToken ct)
    {
        // Telemetry is on unless the setting is exactly "0"; a missing setting counts as on.
        if (_settings.Get("telemetry.on", "1") == "0") return;
        // An absent or unreadable last-sent stamp becomes DateTime.MinValue, which makes a report
        // due at once.
        DateTime last = DateTime.TryParse(_settings.Get("telemetry.last"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var l)
            ? l : DateTime.MinValue;
        if (DateTime.UtcNow - last < Telemetry.Every) return;
        string id = _settings.Get("telemetry.id");
        // Any stored id not exactly 32 characters long is replaced and saved, so the same id is
        // reused on later reports.
        if (id.Length != 32) { id = Telemetry.NewId(); _settings.Set("telemetry.id", id); }
        byte[] zip = Telemetry.Build(AppInfo.DataRoot(), _settings.All(), StationSummary(), id, DateTime.UtcNow);
        // The last-sent stamp moves only on a successful send, so a failed send is retried at the
        // next 30 minute beat.
        if (await Telemetry.SendAsync(Updates.Client, UpdateRepos(), zip, id, ct).ConfigureAwait(false))
        {
            _settings.Set("telemetry.last", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            _moduleLog.Write($"telemetry: daily technical report sent ({zip.Length} B)");
        }
    }

    /// <summary>The operator's station setup as text, for diagnostics.</summary>
    internal string StationSummary()
    {
        var r = _rig.Settings;
        var (rigIn, rigOut) = RadioAudioDevices;
        var text = new StringBuilder()
            .Append("Radio: ").Append(r.RigTypeName).Append("  modelo Hamlib ")
            .Append(r.HamlibModelId.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append("Enlace: ").Append(r.Link).Append('\n')
            .Append("CAT conectado: ").Append(_cat.Connected ? "sí" : "no")
            .Append("  modo ").Append(_cat.Mode).Append('\n')
            .Append("Scope: ").Append(ScopeSourceName).Append('\n')
            .Append("Audio entrada: ").Append(rigIn).Append('\n')
            .Append("Audio salida: ").Append(rigOut).Append('\n')
            .Append("MUTE: ").Append(Monitor.Muted ? "encendido" : "apagado").Append('\n')
            .Append("RX IN: ").Append(RadioRxLevel.GainDb.ToString(CultureInfo.InvariantCulture))
            .Append(" dB  medidor ").Append(RadioRxLevel.Vu.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append("Libro local: ").Append(SafeCount()).Append(" QSO  Sentinel ")
            .Append(_hamlog.PeerEnabled ? "en uso" : "apagado").Append('\n')
            .Append("Escritorio activo: ").Append(Modules.Active).Append('\n')
            .Append("Respaldo al iniciar: ").Append(_bookBackup ?? "-").Append('\n')
            .ToString();
        return text;
    }

    /// <summary>The desk's list of ready updates, or null when there is none.</summary>
    private object? UpdateSnapshot()
    {
        var list = _updates?.Ready;
        return list is null || list.Count == 0 ? null
            : new { items = list.Select(r => new
                {
                    kind = r.Entry.Kind, id = r.Entry.Id, name = r.Entry.Name,
                    from = r.From, version = r.Entry.Version
                }).ToArray() };
    }

    /// <summary>
    /// Check for updates on request, or start the installer and ask the host to close
    /// the application.
    /// </summary>
    public void ApplyUpdateMessage(JsonElement root)
    {
        string op = root.TryGetProperty("op", out var ov) && ov.ValueKind == JsonValueKind.String
            ? ov.GetString() ?? "" : "";
        if (op == "check") { _ = Task.Run(() => Updates.CheckAsync(true)); return; }
        if (op != "install") return;
        // When the installer does not start, no flash is shown and the application is not asked to
        // close.
        if (!Updates.StartInstall()) return;                         // already running or denied
        _session.CatFlash = I18n.TOr("update.installing", "Installing the update…");
        Changed?.Invoke();
        // Exit is requested only after the flash and Changed, so the desk shows the installing
        // message before the host closes.
        ExitRequested?.Invoke();
    }

    internal WorkAudioBus WorkAudio => _workBus ??= new WorkAudioBus(this);

    private static void AddSearchKey(string k, string v, ref SearchArgs args) { if (!string.IsNullOrWhiteSpace(v)) args.keys[k] = v.Trim(); }
    /// <summary>One PSK Reporter decode as the browser draws it.</summary>
    internal static object? ShapeFind(PskFindHit? h, DateTimeOffset clock)
        => h is null ? null : new
        {
            call = h.Call, grid = h.Grid, band = h.Band, mode = h.Mode, snr = h.Snr,
            utc = h.Utc.ToString("HH:mm", CultureInfo.InvariantCulture),
            iso = h.Utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            slotAge = Math.Max(0, (int)(clock - h.Utc).TotalMinutes),
            km = Math.Round(h.Km), az = Math.Round(h.Az),
            lat = h.Lat, lon = h.Lon, me = h.IsMe
        };

    /// <summary>The modules' log book, backed by the local log engine.</summary>
    private sealed class HamLogBook : ILogBook
    {
        private readonly CockpitService _core;
        private readonly HamLogClient _client;

        public HamLogBook(CockpitService core, HamLogClient client)
        {
            _core = core;
            _client = client;
        }

        public bool Ready => _client.MemoryReady;

        public async Task<IReadOnlyList<LogRecord>> FindAsync(LogQuery query, CancellationToken ct = default)
        {
            // A null query returns an empty list without touching the log engine.
            if (query is null) return Array.Empty<LogRecord>();
            var raw = await _client.FindRecordsAsync(CockpitService.SearchKeys(query)).ConfigureAwait(false);
            return CockpitService.ShapeRecords(raw, query);
        }

        /// <summary>Raw ADIF goes to Lorralor.Log.Engine with the local callbook data attached.</summary>
        public Task<string> LogAsync(IReadOnlyDictionary<string, string> adif, CancellationToken ct = default)
        {
            // The callbook data is attached to a case-insensitive copy, so the caller's dictionary
            // is left as it was and "call" and "CALL" count as one key.
            var copy = new Dictionary<string, string>(adif, StringComparer.OrdinalIgnoreCase);
            _core.AttachLocalCallbook(copy);
            return _client.LogAsync(copy);
        }

        /// <summary>The modules' structured QSO goes through the host's own QSO path.</summary>
        public Task<LogResult> WriteAsync(QsoDraft qso, CancellationToken ct = default)
            => _core.WriteQsoAsync(qso);

        /// <summary>
        /// A slot check is made only when both band and mode are non-empty; otherwise only call and
        /// band are checked.
        /// </summary>
        public bool Worked(string call, string? band = null, string? mode = null)
            => (band is { Length: > 0 }) && (mode is { Length: > 0 })
                ? _client.HasCallSlot(call, band, mode)
                : _client.HasCall(call, band);
        public LogNeed Needed(string call, string? band = null, string? mode = null, string? grid = null)
            => _core.NeededFor(call, band, mode, grid);

        /// <summary>Callsign lookup through the host.</summary>
        public Task<CallbookEntry?> LookupAsync(string call, CancellationToken ct = default)
            => _core.LookupCallAsync(call);

        public IReadOnlyList<LoggedContact> Recent(int max = 20)
        {
            // A zero or negative max gives an empty list before the log state is read.
            if (max <= 0) return Array.Empty<LoggedContact>();
            return _client.State.Qsos
                .OrderByDescending(q => q.StartUtc)
                .Take(max)
                .Select(q => new LoggedContact
                {
                    Call = q.Call,
                    Utc = q.StartUtc,
                    Band = q.Band,
                    // The verbatim submode (FT4, MSK144…) beats the bare family.
                    Mode = q.Submode.Length > 0 ? q.Submode : q.Mode,
                    FreqMhz = q.FreqMhz,
                    RstSent = q.RstSent, RstRcvd = q.RstRcvd,
                    Grid = q.Grid, Name = q.Name
                }).ToArray();
        }
    }

    /// <summary>Empty memory ⇒ no marks shown.</summary>
    private sealed class EmptyLogMemory : IDigiLogMemory
    {
        public static readonly EmptyLogMemory Instance = new EmptyLogMemory();
        public bool Ready => false;
        public int CallCount => 0;
        public bool HasEntity(string entity) => false;
        public bool HasBand(string entity, string band) => false;
        public bool HasSlot(string entity, string band, string mode) => false;
        public bool HasMode(string entity, string mode) => false;
        public bool HasCall(string call, string? band = null) => false;
        public bool HasCallSlot(string call, string band, string mode) => false;
        public bool HasGrid(string grid, string band, string mode) => false;
        public bool HasState(string state, string band) => false;
        public bool HasProvince(string province, string band) => false;
        public bool HasPrefix(string prefix, string band, string mode) => false;
        public bool HasZone(int zone, string band) => false;
        public bool HasContinent(string continent, string band) => false;
        public bool HasEntityYear(string entity, int year) => false;
        public bool HasFieldRef(string reference) => false;
        public bool IsLotw(string call) => false;
        public bool IsEqsl(string call) => false;
    }

    /// <summary>One callbook match row.</summary>
    private readonly partial record struct CallbookHit(string Call, string Name, string Grid, string Qth, string Country, string State);
}
