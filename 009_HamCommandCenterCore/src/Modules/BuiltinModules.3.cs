using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

// The rail entries, redressed as modules — same duty the comm plugins bought:
// the seam, proved under real bearing. An entry graduates when its panel faces
// ride the protocol and its Start() closes over a real engine. Until then, these
// are the built-in presence that Catalog.Effective() reports as builtin.
public sealed class BuiltinToolModule(ModuleManifest manifest) : ILorralorModule
{
    public ModuleManifest Manifest { get; } = manifest;
    /// <summary>
    /// Start, activate and deactivate do nothing, so lifecycle calls always succeed and leave no
    /// state to undo.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Null snapshot: a placeholder holds no state to report.
    /// </summary>
    public object? Snapshot() => null;
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool and plugin gets Kind "tool", the same version and a need for "rig"; visible
    /// defaults to true, so hidden entries must pass false.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label, string key, string tip, string icon, int order, bool visible = true) =>
        new(new ModuleManifest
        {
            Id = id, Name = name, Version = "3.0.27", Kind = "tool",
            Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip, Icon = icon, Order = order, Visible = visible },
            Needs = ["rig"],
        });

    /// <summary>
    /// Order values leave gaps of ten (110, 120, 130), so an entry can slot in between without
    /// renumbering the others.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, visible: false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, visible: false),
    ];

    // The rig-cable plugins, redressed as modules — the seats the future marketplace fills.
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, visible: false),
        Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, visible: false),
        Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx", 170, visible: false),
        Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx", 180, visible: false),
    ];
}

// The reception substrate (ADR-0026 §2.1): a RX station is rig + audio + far‑side memory +
// its peripherals (atr, rotor) + decode + logging. In v2 that was hard-coded as the RX
// preset; here it is the first modular station — still owning none of these planes, only
// selecting and arbitrating them.
public sealed class BuiltinDeskModule(ModuleManifest manifest) : ILorralorModule
{
    public ModuleManifest Manifest { get; } = manifest;
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Order 5 sorts the receiver ahead of every tool and plugin. Its Panels list names the
    /// cluster, atr and rotor ids registered above, and Modes is left empty.
    /// </summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx",
        Name = "RX",
        Version = "3.0.27",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
        Modes = [],
        Needs = ["rig", "audio.rx"],
        Panels = ["cluster", "rf", "mem", "atr", "rotor"],
    });
}
