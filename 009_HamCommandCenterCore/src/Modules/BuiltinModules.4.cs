/*
 * Defines placeholder modules that hold only a manifest for the rail and panels: every lifecycle
 * call completes at once, Snapshot yields null, and any op sent to HandleAsync gets a failure
 * reply naming the module id and the op. BuiltinDeskModule supplies the RX desk manifest, while
 * BuiltinToolModule builds tool manifests through one helper and returns them in two groups.
 */
using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

public sealed class BuiltinDeskModule(ModuleManifest manifest) : ILorralorModule, IAsyncDisposable
{
    public ModuleManifest Manifest { get; } = manifest;

    /// <summary>
    /// The RX manifest has empty modes, needs the rig and receive audio, and hosts five panels;
    /// unlike the tool helper, it does not set Kind.
    /// </summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.23",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
        Modes = [], Needs = ["rig", "audio.rx"],
        Panels = ["cluster", "rf", "mem", "atr", "rotor"],
    });
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    /// <summary>
    /// Unknown ops get a failure reply rather than an exception; for op "tune" on rx, the reply
    /// text is rx: still built in, no 'tune'.
    /// </summary>
    public Task<ModuleReply?> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult<ModuleReply?>(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public sealed class BuiltinToolModule(ModuleManifest manifest) : ILorralorModule, IAsyncDisposable
{
    public ModuleManifest Manifest { get; } = manifest;

    /// <summary>
    /// Every tool gets the same version, Kind "tool" and a single need on the rig; only the rail
    /// fields vary, and visible defaults to true.
    /// </summary>
    static BuiltinToolModule Tool(string id, string name, string label, string key, string tip, string icon,
        int order, bool visible = true) => new(new ModuleManifest
    {
        Id = id, Name = name, Version = "3.0.23", Kind = "tool",
        Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip, Icon = icon, Order = order, Visible = visible },
        Needs = ["rig"],
    });
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    public Task<ModuleReply?> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult<ModuleReply?>(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// All four plugin tools are hidden from the rail and ordered 150 to 180, which places them
    /// after the tools from All.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, visible: false),
        Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, visible: false),
        Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx", 170, visible: false),
        Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx", 180, visible: false),
    ];

    /// <summary>
    /// Of these three, only LOG is visible; orders 110 to 130 place them ahead of the plugin tools.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, visible: false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, visible: false),
    ];
}
