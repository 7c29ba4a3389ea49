using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// Built-in desks retold as modules. Their logic still runs in the server itself;
/// what the module contract changes is only where the browser learns that they
/// exist: a desk, a rail button, a frame family.
/// </summary>
/// <remarks>
/// There is deliberately no <c>HandleAsync</c> worth debugging: every op is refused.
/// </remarks>
public sealed partial class BuiltinDeskModule : ILorralorModule
{
    public BuiltinDeskModule(ModuleManifest manifest) => Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    // NEVER hand a rail module's op to the station. A desk owns ALL of its ops,
    // defined or not. Nothing is sent to <c>station</c> at all:
    // unknowns are refused - same contract as a packaged module.
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>The serial/audio-owning desk, as a rail button.</summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.29",
        // No modes of its own.
        Rail = new() { Label = "RX", LabelKey = "go.rx",
                       TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
        Modes  = [],
        Needs  = ["rig", "audio.rx"],
        Panels = ["cluster", "rf", "mem", "atr", "rotor"]
    });
}

/// <summary>
/// Built-in <b>tools</b> dressed as modules: MAP, LOG and CLUSTER, plus the
/// accessory points (ATR, G5500, OpenSCU, iCom).
///
/// Same discipline as <see cref="BuiltinDeskModule"/>: what this changes is only
/// where a client learns that they exist.
/// </summary>
public sealed partial class BuiltinToolModule : ILorralorModule
{
    public BuiltinToolModule(ModuleManifest manifest) => Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    // Same rule as BuiltinDeskModule: never hand a rail module's op to the station.
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private static BuiltinToolModule Tool(string id, string name,
        string label, string key, string tip, string icon, int order, bool visible)
        => new(new ModuleManifest
        {
            Id = id, Name = name, Version = "3.0.29", Kind = "tool",
            Rail = new()
            {
                Label = label, LabelKey = key, TipKey = tip,
                Icon = icon, Order = order, Visible = visible
            },
            Needs  = ["rig"]
        });

    /// <summary>The accessory points.</summary>
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr",   "ATR-1000", "ATR",  "digi.sideAtr",    "digi.sideAtrTip", "IconTuner", 150, false),
        Tool("rotor", "G5500",    "ROT",  "digi.sideRot",    "digi.sideRotTip", "IconGlobe", 160, false),
        Tool("scu",   "OpenSCU", "SCU",   "radio.link.scu", "radio.link.scu",  "IconTx",  170, false),
        Tool("icom",  "IcomLink","ICOM",  "radio.link.icom","radio.link.icom", "IconTx",  180, false)
    ];

    /// <summary>The MAP, LOG and CLUSTER tools.</summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map",     "MAP",     "MAP",     "desk.map",     "desk.mapTip",
             "IconMap",     110, false),
        Tool("log",     "LOG",     "LOG",     "desk.log",     "desk.logTip",
             "IconLog",     120, true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster",
             "desk.clusterTip",  "IconCluster", 130, false)
    ];
}
