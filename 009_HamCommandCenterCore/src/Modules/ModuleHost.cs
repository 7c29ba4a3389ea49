using System.Collections.Immutable;
using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>Home of the loaded modules. Holds them by name (the read
/// path never casts to a type), and runs the one rule of the shell:
/// at most one active.</summary>
public sealed class ModuleHost : IAsyncDisposable
{
    private readonly PttArbiter _ptt;
    private readonly Func<string, IStation> _stationFor;
    private readonly Action<string> _log;
    // Every touch is one short non-yielding block ending before any await.
    private readonly List<ILorralorModule> _mods = [];
    private readonly Dictionary<string, string> _broken =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _switch = new(1, 1);
    private readonly object _gate = new();
    private string _active = "";
    private string _wanted = "";
    private ActivationReason _reason = ActivationReason.Selected;
    private object? _panelReq;
    private long _panelSeq;

    public ModuleHost(
        PttArbiter ptt,
        Func<string, IStation> stationFor,
        Action<string> log)
    {
        _ptt = ptt;
        _stationFor = stationFor;
        _log = log;
    }

    /// <summary>Shared UI state, passed through into the snapshot when
    /// it holds anything.</summary>
    public IReadOnlyDictionary<string, object?>? Ui { get; set; }

    /// <summary>The shared radio model, read into the snapshot alongside
    /// the shared UI state.</summary>
    public Func<object?>? Radio { get; set; }

    /// <summary>The transmitter of the module that owns the air right now.</summary>
    public PttArbiter Ptt => _ptt;

    /// <summary>The active module.</summary>
    public string Active
    {
        get { lock (_gate) return _active; }
    }

    /// <summary>The Core asks once per snapshot, for the active module
    /// ONLY; the answer (null while unset) rides to the desk, which
    /// paints it if it knows the shape. Forgotten when the module falls
    /// silent, so a backed-off one cannot leave its last paint.</summary>
    public Func<string, object?>? MapFor { get; set; }

    /// <summary>Is this module lit (active or being switched on)?
    /// The shell asks once when one claims a call and drops it if the
    /// mode belongs to nobody; a desk still being switched on answers
    /// true, so the mode the user just picked survives the switch.</summary>
    public bool IsDesk(string id)
    {
        id = (id ?? "").Trim().ToLowerInvariant();
        if (id.Length == 0) return false;
        lock (_gate) return id == _active || id == _wanted;
    }

    /// <summary>Ordered by declared rail order, then id.</summary>
    public IReadOnlyList<ModuleManifest> Manifests
    {
        get
        {
            lock (_gate)
                return _mods.Select(m => m.Manifest)
                    .OrderBy(m => m.Rail?.Order ?? int.MaxValue)
                    .ThenBy(m => m.Id, StringComparer.Ordinal)
                    .ToList();
        }
    }

    public ILorralorModule? Find(string id)
    {
        id = (id ?? "").Trim();
        lock (_gate)
            return _mods.FirstOrDefault(
                m => string.Equals(m.Manifest.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Returns "" or the reason.</summary>
    public async Task<string> AddAsync(
        ILorralorModule module, string coreVersion,
        CancellationToken ct = default)
    {
        var m = module.Manifest;
        // These are checked in order, and the first reason wins: a manifest problem, then core
        // version, then a duplicate id. Find ignores case, so "Log" and "log" count as the same
        // id.
        string? why = m.Problem() ??
            (m.FitsCore(coreVersion) ? null
                : "needs core " + m.Core + ", this is " + coreVersion) ??
            (Find(m.Id) is null ? null
                : "id " + m.Id + " is already loaded");
        if (why is not null)
        {
            // The key "?" collects refusals from manifests that have no id.
            lock (_gate) _broken[m.Id ?? "?"] = why;
            _log("module " + m.Id + " refused: " + why);
            return why;
        }
        try
        {
            // The module is added to _mods only after StartAsync succeeds, so a module that failed
            // to start can never be found or activated.
            await module.StartAsync(_stationFor(m.Id!), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            lock (_gate) _broken[m.Id!] = ex.Message;
            _log("module " + m.Id + " failed to start: " + ex.Message);
            return ex.Message;
        }
        // On success, any earlier failure stays in _broken under this id.
        lock (_gate) _mods.Add(module);
        _log("module " + m.Id + " " + m.Version + " loaded");
        return "";
    }

    /// <summary>Ask for a module to be the active one. Idempotent, and
    /// queued: rapid changes end on the last asked-for module.</summary>
    public void SyncActive(
        string id, ActivationReason reason = ActivationReason.Selected)
    {
        // Ids are trimmed and lowercased here and in IsDesk and RequestPanel, so "", null and
        // whitespace all mean no module.
        id = (id ?? "").Trim().ToLowerInvariant();
        lock (_gate)
        {
            // Asking twice for the same module does nothing, so repeated picks do not queue extra
            // switches.
            if (_wanted == id) return;
            _wanted = id;
            _reason = reason;
        }
        // Not awaited: the caller returns at once. SwitchAsync takes _switch, so only one switch
        // runs at a time, and a request made during a switch is picked up by the re-check that
        // follows it.
        SwitchAsync();
    }

    /// <summary>Off, then on, guarded and forced; one at a time, newest last.</summary>
    private async Task SwitchAsync()
    {
        await _switch.WaitAsync().ConfigureAwait(false);
        try
        {
            ActivationReason reason;
            string want, was;
            lock (_gate)
            {
                want = _wanted;
                was = _active;
                reason = _reason;
            }
            if (want == was) return;

            // Before deactivation, the transmitter is taken back from the outgoing module, so it
            // never stays keyed by a module that is no longer active.
            if (Find(was) is { } old)
            {
                if (string.Equals(_ptt.Owner, was, StringComparison.OrdinalIgnoreCase))
                    await _ptt.ForceRxAsync("left " + was).ConfigureAwait(false);
                // A failed deactivate is logged and the switch still goes on to the next module.
                await Guard(was, () => old.DeactivateAsync(CancellationToken.None)).ConfigureAwait(false);
            }
            // With an unknown or empty id, want still becomes _active, and the desk shows no
            // module as lit.
            if (Find(want) is { } next &&
                !await Guard(want,
                    () => next.ActivateAsync(reason, CancellationToken.None)).ConfigureAwait(false))
            {
                // Activation failed: the shell switches it off again, and
                // tells the desk the pick was refused. A module that cannot
                // come up must not stay active.
                await Guard(want, () => next.DeactivateAsync(CancellationToken.None)).ConfigureAwait(false);
                lock (_gate)
                {
                    _active = "";
                    // _wanted is cleared only if no newer pick arrived during the activation, so
                    // the re-check below still honours that newer request.
                    if (_wanted == want) _wanted = "";
                }
                // A throwing subscriber is logged and stops neither the switch nor the release of
                // the semaphore.
                try { ActivationFailed?.Invoke(want); }
                catch (Exception ex) { _log("activation-failed handler: " + ex.Message); }
            }
            else
                lock (_gate) _active = want;
        }
        finally { _switch.Release(); }

        // Re-checked after the semaphore is released, so a SyncActive call that arrived while a
        // switch ran is served. Only the latest _wanted is read, so intermediate picks are skipped
        // and the last request wins.
        bool again;
        lock (_gate) again = _wanted != _active;
        if (again) await SwitchAsync().ConfigureAwait(false);
    }

    /// <summary>Hands a request to a module. An exception is logged,
    /// takes the transmitter back if the module held it, and comes back
    /// as a failed reply.</summary>
    public async Task<ModuleReply> HandleAsync(
        string id, string op, JsonElement msg,
        CancellationToken ct = default)
    {
        var mod = Find(id);
        if (mod is null) return ModuleReply.Fail("no module " + id);
        try
        {
            return await mod.HandleAsync(op ?? "", msg, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Fault releases the transmitter if this module held it, so a module's exception never
            // leaves the air keyed.
            await Fault(mod.Manifest.Id, ex).ConfigureAwait(false);
            return ModuleReply.Fail(mod.Manifest.Id + ": " + ex.Message);
        }
    }

    public object? PanelRequest { get { lock (_gate) return _panelReq; } }

    /// <summary>A module (or the core routing a callsign) asks to
    /// open one of its own drawers. Only the active module may, and
    /// only a panel it declares.</summary>
    public bool RequestPanel(string id, string panel, bool open)
    {
        id = (id ?? "").Trim().ToLowerInvariant();
        panel = (panel ?? "").Trim().ToLowerInvariant();
        var mod = Find(id);
        // The module's own side key counts as a declared panel, as do its Panels. An unknown
        // module yields false.
        bool tool = string.Equals(mod?.Manifest.Ui?.Side?.Key.Trim(), panel,
                                  StringComparison.OrdinalIgnoreCase) ||
                    (mod?.Manifest.Panels?.Contains(panel) ?? false);
        if (!tool) return false;
        lock (_gate)
        {
            // This is checked under the lock after the lookup, so a request made during a switch
            // is dropped.
            if (_active != id) return false;
            // The sequence number rises with every accepted request, so a repeat of the same panel
            // still differs from the one before.
            _panelReq = new { at = ++_panelSeq, id, panel, open };
        }
        return true;
    }

    /// <summary>The live payload of the active module, for the StateBus.</summary>
    public (string Id, object State)? Live()
    {
        string id, w;
        lock (_gate) { id = _active; w = _wanted; }
        // Nothing is read while a switch is pending (_active differs from _wanted), so the payload
        // of a module on its way out never reaches the bus.
        var try_ = id == w ? Find(id) : null;
        if (try_ is null) return null;
        try
        {
            return try_.Live() is { } s ? (id, s) : null;
        }
        catch (Exception ex)
        {
            _log("module " + id + " live: " + ex.Message);
            return null;
        }
    }

    /// <summary>The shell facts plus whichever module is active, its name
    /// AND its payload, as one anonymous object: the shape BuildSnapshot
    /// returns, with no name in it for this type to know.</summary>
    public object Snapshot()
    {
        string id, want;
        lock (_gate) { id = _active; want = _wanted; }
        object? mp = null;
        // The same pending-switch rule as Live applies, and map is left empty too, so a module
        // backing off leaves no last paint behind.
        var mod = id == want ? Find(id) : null;
        if (mod is not null)
        {
            try { mp = mod.Snapshot(); }
            catch (Exception ex) { _log("module " + id + " snapshot: " + ex.Message); }
        }
        Dictionary<string, string> broken;
        // The errors are copied under the lock so the snapshot can be built outside it.
        lock (_gate) broken = new(_broken);
        return new
        {
            active = id,
            panelOwner = _ptt.Owner,
            modules = Manifests
                .Where(m => m.Rail is not null)
                .Select(m => new
                {
                    id = m.Id,
                    label = m.Rail!.Label,
                    labelKey = m.Rail.LabelKey,
                    icon = m.Rail.Icon,
                    order = m.Rail.Order,
                    version = m.Version,
                    modes = m.Modes!,
                    panels = m.Panels!,
                    map = m.Map
                })
                .ToArray(),
            ui = PanelRequest,
            modulePayload = mp is null ? null : new Dictionary<string, object?>
            { [id] = mp },
            ui2 = Ui is { Count: > 0 } ? Ui : null,
            radio = Ui is { Count: > 0 } ? Radio?.Invoke() : null,
            map = mod is null ? null : MapFor?.Invoke(id),
            moduleErrors = broken.Count == 0 ? null : broken
        };
    }

    /// <summary>Fires when a requested activation comes up false. The
    /// argument names the module id whose desk should unlight.
    /// </summary>
    public event Action<string>? ActivationFailed;

    /// <summary>A tool module's own live read, for the stations' shared tool map.</summary>
    public object? ToolSnapshot(string id)
    {
        var m = Find(id);
        // Only modules whose manifest marks them as a tool are answered here; any other id gives
        // null.
        if (m is null || !m.Manifest.IsTool) return null;
        try { return m.Snapshot(); }
        catch (Exception ex) { _log("module " + id + " snapshot: " + ex.Message); return null; }
    }

    private async Task<bool> Guard(string id, Func<Task> run)
    {
        try { await run().ConfigureAwait(false); return true; }
        catch (Exception ex) { await Fault(id, ex).ConfigureAwait(false); return false; }
    }

    private async Task Fault(string id, Exception ex)
    {
        _log("module " + id + " fault: " + ex.Message);
        // The transmitter is only forced to receive when it is held by the faulting module; a
        // fault elsewhere leaves it alone.
        if (string.Equals(_ptt.Owner, id, StringComparison.OrdinalIgnoreCase))
            await _ptt.ForceRxAsync(id + " fault").ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The transmitter is released first, before any module is torn down.
        await _ptt.ForceRxAsync("closing").ConfigureAwait(false);
        List<ILorralorModule> all;
        // Modules are removed from _mods under the lock, then deactivated outside it, so a module
        // that blocks does not hold _gate.
        lock (_gate) { all = [.. _mods]; _mods.Clear(); }
        foreach (var m in all)
        {
            // Errors are swallowed, so each module still gets both calls and disposal reaches
            // every module.
            try { await m.DeactivateAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            try { await m.DisposeAsync().ConfigureAwait(false); } catch { }
        }
    }
}
