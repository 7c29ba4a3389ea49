
namespace HamCommandCenter.Core.Radio;

/// <summary>Default — no rig control. Satisfies the seam with no dependencies; a Hamlib build provides a real implementation.</summary>
public sealed class NullRigControlFactory : IRigControlFactory
{
    public IRigControl Create(int number, EngineLog log) => new NullRigControl(number);
}

public sealed class NullRigControl : IRigControl
{
    private string _type = "NONE";
    private string _detail = RigParamSets.StatusTextI18n(RigStatus.NotConfigured);

    public NullRigControl(int number) => Number = number;

    public int Number { get; }
    public string RigType => _type;
    public RigStatus Status { get; private set; }
    public string StatusText => _detail;

    public int ListenPort { get; private set; }

    /// <summary>
    /// Stays empty until Apply resolves a positive port, so callers can tell that no endpoint
    /// exists.
    /// </summary>
    public string ClientEndpoint => ListenPort > 0 ? $"127.0.0.1:{ListenPort}" : "";

    public int ReadableParams => 0;
    public int WriteableParams => 0;
    public bool SetBothModes { get; set; }
    public bool SettingsVisible { get; set; }

    public long Freq { get; set; }
    public long FreqA { get; set; }
    public long FreqB { get; set; }
    public int RitOffset { get; set; }
    public RigParam Vfo { get; set; }
    public RigParam Split { get; set; }
    public RigParam Rit { get; set; }
    public RigParam Xit { get; set; }
    public RigParam Tx { get; set; }
    public RigParam Mode { get; set; }

    public event EventHandler? StatusChanged;
    /// <summary>
    /// Handlers are thrown away because no parameters are ever readable or writable here, so this
    /// event is never raised.
    /// </summary>
    public event EventHandler<int>? ParamsChanged { add { } remove { } }
    public event EventHandler? RigTypeChanged;

    public void Apply(RigSettings settings)
    {
        _type = string.IsNullOrWhiteSpace(settings.RigTypeName) ? "NONE" : settings.RigTypeName;
        // The port is kept even though nothing listens on it, so ClientEndpoint still reflects the
        // settings.
        ListenPort = settings.ResolvedListenPort();
        // Stays NotConfigured only when both the type is NONE and no Hamlib model is chosen; any
        // configured rig shows as Disabled since nothing here can run it.
        var quiet = _type.Equals("NONE", StringComparison.OrdinalIgnoreCase) && settings.HamlibModelId <= 0;
        Status = quiet ? RigStatus.NotConfigured : RigStatus.Disabled;
        _detail = RigParamSets.StatusTextI18n(Status);
        // Listeners to the type change run before the status change, which matches the order in
        // which fields were updated above.
        RigTypeChanged?.Invoke(this, EventArgs.Empty);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        // Stop always moves to Disabled, even from NotConfigured.
        Status = RigStatus.Disabled;
        _detail = RigParamSets.StatusTextI18n(Status);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The probe always fails and carries the current status text as its message.
    /// </summary>
    public ConnectionProbe Probe() => ConnectionProbe.Fail(StatusText);

    public void Dispose()
    {
    }
}
