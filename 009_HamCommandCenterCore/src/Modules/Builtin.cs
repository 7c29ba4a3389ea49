using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// Panels and tools that are part of the guaranteed shell minimum. They are
/// modules for bus and lifecycle purposes, but they cannot be removed.
/// Being real modules means even these are activated and deactivated
/// through the same lifecycle as addons. The shell still holds them as pane
/// members; what changed is how they get there.
///
/// This stops at manifests, registration and lifecycle. Moving a panel's
/// body into its module is a later phase.
/// </summary>
public sealed partial class BuiltinDeskModule : ILorralorModule, IAsyncDisposable
{
    public BuiltinDeskModule(ModuleManifest manifest) => Manifest = manifest;

    /// <summary>
    /// Start, activate and deactivate do nothing but complete at once, so the lifecycle can run
    /// over this module like any addon without waiting or failing.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Null means there is no state to save or restore for this module.
    /// </summary>
    public object? Snapshot() => null;
    /// <summary>
    /// Every operation is refused, whatever op or msg carries, so callers always get a failed reply
    /// naming this module's Id and the op that was asked for.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>RX has no mode families, so Modes is empty, which the shell
    /// already treats as always relevant.</summary>
    public static BuiltinDeskModule Receiver() =>
        new(new ModuleManifest
        {
            Id = "rx", Name = "RX", Version = "3.0.40",
            Rail = new() { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
            Modes = Array.Empty<string>(),
            Needs = new[] { "rig", "audio.rx" },
            // The receive tools this panel serves. The body still lives in
            // the shell; naming them here is what lets the module strip
            // show them.
            Panels = new[] { "cluster", "rf", "mem", "atr", "rotor" }
        });
}

/// <summary>
/// The ordinary tools (map, log, cluster). They are panel modules, not
/// names in a list. The shell still holds the pages as pane members, but
/// placement and activation are the module bus's now, so opening one is a
/// module activation rather than a standing grant.
/// </summary>
public sealed partial class BuiltinToolModule : ILorralorModule, IAsyncDisposable
{
    /// <summary>
    /// The manifest is stored as given; the static factories are what supply a filled one.
    /// </summary>
    public BuiltinToolModule(ModuleManifest manifest) => Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    /// <summary>
    /// Every operation is refused with the tool's Id in the reply, so a caller can tell which
    /// built-in tool turned the request away.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool gets kind "tool", version 3.0.40 and a need for "rig" only; the other fields come
    /// straight from the arguments.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label, string key,
        string tip, string icon, int order, bool visible)
        => new(new ModuleManifest
        {
            Id = id, Name = name, Version = "3.0.40", Kind = "tool",
            Rail = new() { Label = label, LabelKey = key, TipKey = tip, Icon = icon, Order = order, Visible = visible },
            Needs = new[] { "rig" }
        });

    /// <summary>The plugin entry points: real modules, not names the shell
    /// happens to know. Each one carries its own manifest and is hidden from
    /// the rail by default.</summary>
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr",    "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, visible: false),
        Tool("rotor",  "G5500",    "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, visible: false),
        Tool("scu",    "OpenSCU",  "SCU", "radio.link.scu", "radio.link.scu", "IconTx",   170, visible: false),
        Tool("icom",   "IcomLink", "ICOM","radio.link.icom","radio.link.icom","IconTx",   180, visible: false),
    ];

    /// <summary>
    /// Only the log tool starts visible on the rail; map and cluster are registered but hidden.
    /// Orders 110 to 130 place these tools after the receiver at 5 and before the plugins at 150
    /// and up.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, visible: false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120, visible: true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, visible: false),
    ];
}
