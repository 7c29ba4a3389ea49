using HamCommandCenter.Core;

namespace HamCommandCenter.Core.Radio;

/// <summary>The radio bridge's whole engine: a Hamlib rigctld-protocol server. Programs
/// that can talk to a Hamlib rig over the network connect to the TCP port this exposes
/// and drive the operator's own radio through the rig control.</summary>
public sealed class RigBridgeEngine : IDisposable
{
    public EngineLog Log { get; } = new();
    /// <summary>The rig the bridge drives - default instance.</summary>
    public IRigControl Rig { get; }

    /// <summary>
    /// 4532 is the standard rigctld port, used when no saved port exists.
    /// </summary>
    public RigSettings Settings { get; } = new() { ListenPort = 4532 };

    /// <summary>Persisted as "rig.setBothModes".</summary>
    public bool SetBothModes { get; set; }

    public bool DialogVisible
    {
        get => _dialogVisible;
        set
        {
            if (_dialogVisible == value) return;
            _dialogVisible = value;
            Rig.SettingsVisible = value;
            VisibleChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    bool _dialogVisible;

    public event EventHandler? VisibleChanged;
    public event EventHandler? StatusChanged;
    public event EventHandler? RigTypeChanged;
    public event EventHandler<int>? ParamsChanged;

    public RigBridgeEngine(IRigControlFactory? factory = null)
    {
        factory ??= new NullRigControlFactory();
        Rig = factory.Create(1, Log);
        Wire(Rig);
    }

    /// <summary>Loads persisted settings. Call once after construction, before any
    /// interaction.</summary>
    public void Load(SettingsStore store)
    {
        Log.Write("Radio bridge started: LORRALOR {0}", "3.0.45");
        Settings.FromStore(store);
        // Any saved port of zero or below falls back to 4532.
        if (Settings.ListenPort <= 0) Settings.ListenPort = 4532;    // a saved 0 means the default port
        // Anything other than "1" or "true" in either case reads as off, including a missing key.
        SetBothModes = store.Get("rig.setBothModes", "0") is "1" or "true" or "True";
        Apply();
    }
    public void Save(SettingsStore store)
    {
        Settings.ToStore(store);
        store.Set("rig.setBothModes", SetBothModes ? "1" : "0");
    }

    public void Apply()
    {
        // Set the mode flag before Apply so the rig sees it together with the settings.
        Rig.SetBothModes = SetBothModes;
        Rig.Apply(Settings);
    }

    /// <summary>Blocking one-shot connect probe - see <see cref="IRigControl.Probe"/>.</summary>
    public ConnectionProbe TestConnection()
    {
        // The probe runs against the current unsaved settings, not just the ones loaded.
        Apply();
        return Rig.Probe();
    }

    /// <summary>The serial ports available for the rig.</summary>
    public IReadOnlyList<string> ListSerialPorts() => SerialPorts.List();

    public void Dispose()
    {
        // Repeat calls are ignored, so the rig and log are disposed only once.
        if (_disposed) return;
        _disposed = true;
        // A failing stop must not keep the rig and log from being disposed.
        try { Rig.Stop(); } catch { /* best-effort shutdown */ }
        Log.Write("Radio bridge stopped");
        Rig.Dispose();
        Log.Dispose();
    }
    bool _disposed;

    // Wire the default instance's status/params/rig-type events up to the
    // engine-level events the view binds to.
    void Wire(IRigControl rig)
    {
        rig.StatusChanged += (_, _) => StatusChanged?.Invoke(this, EventArgs.Empty);
        rig.RigTypeChanged += (_, _) =>
        {
            RigTypeChanged?.Invoke(this, EventArgs.Empty);
            // A rig type change also counts as a status change for anything bound only to status.
            StatusChanged?.Invoke(this, EventArgs.Empty);
        };
        rig.ParamsChanged += (_, bits) => ParamsChanged?.Invoke(this, bits);
    }
}
