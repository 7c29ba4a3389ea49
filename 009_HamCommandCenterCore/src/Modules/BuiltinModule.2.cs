using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>A desk workspace that is still built in. It is a module with a manifest that says which launcher button it sits behind and what it needs. It does nothing at run time and refuses every request.</summary>
public sealed partial class BuiltinDeskModule : ILorralorModule
{
    /// <summary>
    /// The manifest is kept as given; the module reads its Id when it builds a failure reply.
    /// </summary>
    public BuiltinDeskModule(ModuleManifest manifest) => Manifest = manifest;

    /// <summary>
    /// Start, activate and deactivate complete at once, since a built-in module holds no state to
    /// set up or tear down.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Null means there is no state to capture.
    /// </summary>
    public object? Snapshot() => null;
    /// <summary>
    /// Every op fails rather than throwing, so callers get a reply naming this module's Id and the
    /// op it was asked for.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => default;

    // RX keeps the whole workspace, built in, and lists the panels it shows.
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.24",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
        Modes = [], Needs = ["rig", "audio.rx"], Panels = ["cluster", "rf", "mem", "atr", "rotor"],
    });

}

/// <summary>The Rail tools that are still built in. Each is a tool module whose manifest carries its rail button; only LOG is visible by default.</summary>
public sealed partial class BuiltinToolModule : ILorralorModule
{
    public BuiltinToolModule(ModuleManifest manifest) => Manifest = manifest;

    /// <summary>
    /// Like the desk module, these lifecycle calls finish at once with nothing to start or stop.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// A tool has no state, so its snapshot is always null.
    /// </summary>
    public object? Snapshot() => null;
    /// <summary>
    /// Every op fails rather than throwing, so callers get a reply naming this tool's Id and the op
    /// it was asked for.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => default;

    /// <summary>ATR, ROT, SCU and ICOM. Their rail buttons are off by default. Kind tool.</summary>
    public static IEnumerable<BuiltinToolModule> Plugins() =>
        [
            Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, false),
            Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, false),
            Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx", 170, false),
            Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx", 180, false),
        ];

    /// <summary>MAP, LOG and CLUSTER.</summary>
    public static IEnumerable<BuiltinToolModule> All() =>
        [
            // LOG is always on; MAP and CLUSTER stay off by default.
            Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, false),
            Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120, true),
            Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, false),
        ];

    /// <summary>
    /// All tools share the version, Kind "tool" and a single need, "rig"; only the rail fields
    /// vary, and visible sets whether the button shows by default.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label, string key, string tip, string icon, int order, bool visible) => new(new ModuleManifest
    {
        Id = id, Name = name, Version = "3.0.24", Kind = "tool",
        Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip, Icon = icon, Order = order, Visible = visible },
        Needs = ["rig"],
    });
}
