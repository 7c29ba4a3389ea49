/*
 * Creates the module host and supplies the cockpit-side pieces that modules depend on.
 * CreateModuleHost, reached lazily through Modules, builds a PTT arbiter that keys through the CAT
 * link, allows transmit only on amateur frequencies and reads SWR from the ATR meters when they
 * are live, otherwise from CAT. The desk helpers decide whether the active desk module owns a mode
 * or needs work audio, and they forward operations to it. PublishModuleScreens records module
 * folders and screen URLs for the UI, ModuleCatalog merges loaded rows with the enabled and
 * pending state on disk, and NoteHeard filters heard reports before passing them to both the PSK
 * store and the uploader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using HamCommandCenter.Core.Modules;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

// The module host seam.
public sealed partial class CockpitService
{
    /// <summary>
    /// Created on first read. The helpers below use _moduleHost directly, so checking them never
    /// creates a host.
    /// </summary>
    public ModuleHost Modules => _moduleHost ??= CreateModuleHost();

    /// <summary>
    /// Null when there is no host or no live data; a serialisation failure is logged with the
    /// module id and also returns null.
    /// </summary>
    public string? ModuleLiveJson()
    {
        if (_moduleHost?.Live() is not { } live) return null;
        try
        {
            return JsonSerializer.Serialize(new { id = live.Item1, data = live.Item2 });
        }
        catch (Exception e)
        {
            _moduleLog.Write("module " + live.Item1 + " live json: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Empty or unparsable text gives the default; zero or below gives 0; other values are clamped,
    /// so "12" becomes 10 and "1.2" becomes 1.5.
    /// </summary>
    public double SwrLimit
    {
        get
        {
            var text = _settings.Get(SwrLimitKey, "");
            if (text.Length == 0 || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var limit))
                return SwrLimitDefault;
            return limit <= 0d ? 0d : Math.Clamp(limit, 1.5, 10d);
        }
    }

    private ModuleHost CreateModuleHost()
    {
        // The last argument accepts only positive frequencies inside the amateur bands.
        var ptt = new PttArbiter(
            on => _cat.SetOperatorPttAsync(on),
            () => _cat.Connected,
            () => _cat.TxHz,
            hz => hz > 0L && Geo.IsAmateurHz((ulong)hz))
        {
            Fault = text => _moduleLog.Write(text),
            Swr = () => AtrMetersLive
                ? new PttArbiter.SwrReading(_atr.Swr, _atr.MeterAtMs)
                : new PttArbiter.SwrReading(_cat.Swr, _cat.SwrAtMs),
            SwrLimit = () => SwrLimit,
            SwrExempt = { "tune", AtrPttOwner }
        };
        // When the arbiter drops PTT, any work-bus transmission is cancelled, ignoring errors, and
        // the drop reason is flashed.
        ptt.Dropped += (owner, reason) =>
        {
            try { _workBus?.CancelTx(); } catch { }
            _session.CatFlash = reason;
            Changed?.Invoke();
        };

        var host = new ModuleHost(
            ptt,
            id => new ModuleStation(this, id),
            text => _moduleLog.Write(text))
        {
            MapFor = id => _moduleMaps.TryGetValue(id, out var layer) ? layer.Snapshot() : null
        };
        // Runs on the thread pool and acts only when the failed module is the current desk, which
        // it then swaps for the RX desk.
        host.ActivationFailed += id =>
        {
            _ = Task.Run(() =>
            {
                if (!string.Equals(DeskModuleId, id, StringComparison.OrdinalIgnoreCase)) return;
                _session.CatFlash = id + ": could not start, see the module log";
                SetModule("work", "rx");
            });
        };
        return host;
    }

    /// <summary>
    /// Trims, removes hyphens and upper-cases, so "ft-8 " becomes "FT8".
    /// </summary>
    private static string NormMode(string mode)
        => (mode ?? "").Trim().Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();

    /// <summary>
    /// With no id the desk module must be the active one; with an id, that module is checked
    /// whether or not it is active. A manifest mode matches either by its normalised form or as a
    /// prefix plus hyphen of the raw mode: manifest "PSK" owns "PSK-31" through the prefix rule. An
    /// empty mode never matches.
    /// </summary>
    private bool DeskOwnsMode(string mode, string? id = null)
    {
        var want = NormMode(mode);
        var full = (mode ?? "").Trim().ToUpperInvariant();
        if (id == null && !DeskModuleReady) return false;
        if (want.Length > 0 && _moduleHost?.Find(id ?? DeskModuleId) is { } module)
        {
            return module.Manifest.Modes.Any(x =>
                NormMode(x) == want
                || full.StartsWith((x ?? "").Trim().ToUpperInvariant() + "-", StringComparison.Ordinal));
        }
        return false;
    }

    private bool DeskModuleReady
    {
        get
        {
            var host = _moduleHost;
            return host != null && string.Equals(host.Active, DeskModuleId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private bool IsWorkModeDesk(string id)
        => !string.IsNullOrEmpty(id) && WorkModes.Any(w => DeskOwnsMode(w, id));

    /// <summary>
    /// True when any manifest need starts with "audio.", compared without regard to case.
    /// </summary>
    private bool DeskUsesWorkAudio()
    {
        var module = _moduleHost?.Find(DeskModuleId);
        return module != null
            && module.Manifest.Needs.Any(n => n.StartsWith("audio.", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Recognises both error texts the host uses for an operation the module does not handle.
    /// </summary>
    private static bool IsUnknownOp(ModuleReply r, string op)
        => r.Failed
            && (r.Error.EndsWith(": unknown op " + op, StringComparison.OrdinalIgnoreCase)
                || r.Error.Contains(": still built in, no '" + op + "'", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Does nothing unless the desk module exists and is active; any failure from the module is
    /// swallowed.
    /// </summary>
    private async Task TellDeskAsync(string op, JsonElement root)
    {
        if (_moduleHost?.Find(DeskModuleId) == null || !DeskModuleReady) return;
        try
        {
            await Modules.HandleAsync(DeskModuleId, op, root, default).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// One layer per module id, created on first use; selecting a station passes the current
    /// frequency in kHz and the current mode.
    /// </summary>
    private ModuleMapLayer MapLayer(string id)
        => _moduleMaps.GetOrAdd(id, _ => new ModuleMapLayer(
            (call, grid) => SelectStation(call, grid, null, null, _cat.FreqHz / 1000d, _cat.Mode),
            () => Changed?.Invoke()));

    internal event Action? SpotsChanged;

    /// <summary>
    /// Each handler runs on its own, so one that throws is logged and the rest still run.
    /// </summary>
    private void RaiseSpotsChanged()
    {
        var handlers = SpotsChanged;
        if (handlers == null) return;
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((Action)handler).Invoke(); }
            catch (Exception e) { _moduleLog.Write("Spots.Changed: " + e.Message); }
        }
    }

    /// <summary>
    /// Reports are dropped for unreal calls, the operator's own call, non-amateur or non-positive
    /// frequencies, and modes outside 2 to 8 characters. A grid is cut to six characters and
    /// cleared unless it is a valid locator of at least four, so "JO62QM12" becomes "JO62QM".
    /// </summary>
    internal void NoteHeard(HeardReport r)
    {
        var call = HamCommandCenter.Modules.Callsign.StripHash(r.Call);
        if (!HamCommandCenter.Modules.Callsign.IsReal(call)
            || call.Equals(EffectiveMyCall(), StringComparison.OrdinalIgnoreCase)) return;
        if (r.FreqHz <= 0L || !Geo.IsAmateurHz((ulong)r.FreqHz)) return;
        var mode = (r.Mode ?? "").Trim().ToUpperInvariant();
        if (mode.Length < 2 || mode.Length > 8) return;
        var grid = (r.Grid ?? "").Trim().ToUpperInvariant();
        if (grid.Length > 6) grid = grid.Substring(0, 6);
        if (!Geo.IsValidMaidenhead(grid) || grid.Length < 4) grid = "";
        _psk.RememberHeard(call, grid, r.FreqHz, r.Snr, mode);
        _pskUpload.Note(call, r.FreqHz, r.Snr, mode, grid);
    }

    public Task LoadModulesAsync(IEnumerable<ILorralorModule> modules)
        => LoadModulesAsync(modules, null);

    /// <summary>
    /// The id is trimmed before lookup; an unknown id gives null.
    /// </summary>
    public string? ModuleFolder(string id)
    {
        lock (_moduleFolders)
        {
            return _moduleFolders.TryGetValue((id ?? "").Trim(), out var folder) ? folder : null;
        }
    }

    /// <summary>
    /// The folder map is rebuilt from scratch, and only modules that declare screens are recorded.
    /// URLs carry the version to defeat caching: page "ui\desk.html" for id "ft8" at version "1.2"
    /// gives "/modules/ft8/ui/desk.html?v=1.2"; an empty page gives "".
    /// </summary>
    private void PublishModuleScreens(IReadOnlyList<ModuleLoader.Found> modules)
    {
        var ui = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        lock (_moduleFolders)
        {
            _moduleFolders.Clear();
            foreach (var found in modules)
            {
                var screens = found.Json?.Ui;
                if (screens == null) continue;
                _moduleFolders[found.Id] = found.Folder;
                var stamp = "?v=" + Uri.EscapeDataString(found.Json!.Version);

                string Url(string page)
                    => page.Length == 0 ? "" : "/modules/" + found.Id + "/" + page.Replace('\\', '/') + stamp;

                var side = screens.Side;
                ui[found.Id] = new
                {
                    desk = Url(screens.Desk),
                    strip = Url(screens.Strip),
                    name = found.Json.Name,
                    version = found.Json.Version,
                    side = side != null
                        ? new { key = side.Key.Trim().ToLowerInvariant(), label = side.Label.Trim(), url = Url(side.Page) }
                        : null
                };
            }
        }

        Modules.Ui = ui;
        // A delegate, so every call gives a fresh snapshot of the radio and station.
        Modules.Radio = () => new
        {
            connected = _cat.Connected,
            hz = _cat.FreqHz,
            mode = _cat.Mode ?? "",
            band = Geo.BandName(_cat.FreqHz / 1000d),
            ptt = _cat.PttOn,
            call = EffectiveMyCall(),
            grid = EffectiveMyGrid(),
            lang = I18n.Code
        };
    }

    /// <summary>
    /// Without a user module root, nothing counts as disabled or pending. Core modules are always
    /// enabled. A restart is flagged when a change is pending, or when an optional module without a
    /// problem has an enabled state that differs from whether it is loaded. Pending ids with no
    /// loaded row are added as operator entries that need a restart.
    /// </summary>
    public IReadOnlyList<ModuleCatalogEntry> ModuleCatalog()
    {
        IReadOnlySet<string> disabled = _userModuleRoot.Length > 0
            ? ModulePackages.Disabled(_userModuleRoot)
            : new HashSet<string>();
        IReadOnlySet<string> pending = _userModuleRoot.Length > 0
            ? ModulePackages.Pending(_userModuleRoot)
            : new HashSet<string>();

        var entries = new List<ModuleCatalogEntry>();
        foreach (var row in _moduleRows)
        {
            var optional = IsModuleOptional(row.Id);
            var enabled = !optional || !disabled.Contains(row.Id);
            var restart = pending.Contains(row.Id) || optional && row.Problem.Length == 0 && enabled != row.Loaded;
            var byOperator = row.Source == "operator"
                || _userModuleRoot.Length > 0 && ModulePackages.InstalledByOperator(_userModuleRoot, row.Id);
            entries.Add(new ModuleCatalogEntry(row, enabled, optional, byOperator, restart));
        }
        foreach (var id in pending)
        {
            if (!_moduleRows.Any(r => r.Id == id))
                entries.Add(new ModuleCatalogEntry(
                    new ModuleRow(id, id, "", "", "operator", false, ""),
                    !disabled.Contains(id), true, true, true));
        }
        return entries;
    }

    /// <summary>
    /// Only acts when the saved radio needs the module, a user root exists and no enable decision
    /// is on disk yet; a failed write is logged.
    /// </summary>
    private void KeepDoorModuleOn(string userRoot, string id, bool radioUsesIt)
    {
        if (!radioUsesIt || userRoot.Length == 0 || ModulePackages.Decided(userRoot, id)) return;
        try
        {
            ModulePackages.SetEnabled(userRoot, id, true);
            _moduleLog.Write("module " + id + " kept on: the saved radio uses it");
        }
        catch (Exception e)
        {
            _moduleLog.Write("module " + id + ": " + e.Message);
        }
    }

    /// <summary>
    /// rx, map, cluster and log are the core modules, matched after trimming and lower-casing;
    /// every other id is optional.
    /// </summary>
    public static bool IsModuleOptional(string id)
    {
        var key = (id ?? "").Trim().ToLowerInvariant();
        return !(key == "rx" || key == "map" || key == "cluster" || key == "log");
    }

    /// <summary>
    /// Switches to RX when the desk id has no module or its manifest is marked as a tool; with no
    /// host yet, or an RX desk already, nothing changes.
    /// </summary>
    private void FallBackToReceiverIfDeskMissing()
    {
        if (_moduleHost == null || DeskModuleId == "rx") return;
        var manifest = _moduleHost.Find(DeskModuleId)?.Manifest;
        if (manifest != null && !manifest.IsTool) return;
        _moduleLog.Write("desk " + DeskModuleId + " has no module; opening RX");
        _ops.SetModule("work", "rx");
    }
}
