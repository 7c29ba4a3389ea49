using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// A built-in desk module: a named desk with a manifest and rail entry,
/// nothing of its own to stand up, answering every op with a failure.
/// </summary>
public sealed partial class BuiltinDeskModule : ILorralorModule
{
    /// <summary>
    /// The manifest is kept as given; the reply text uses its Id, so Id must be set.
    /// </summary>
    public BuiltinDeskModule(ModuleManifest manifest) => this.Manifest = manifest;

    /// <summary>
    /// No station reference is kept, so later calls cannot reach the station through this module.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) =>
        Task.CompletedTask; // built in: a named desk, nothing of its own to stand up

    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) =>
        Task.CompletedTask;

    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Null snapshot: a built-in desk has no state to report.
    /// </summary>
    public object? Snapshot() => null;

    /// <summary>
    /// Every op is answered with a failure naming the module id and the op, so a caller sees which
    /// desk refused and why; no request ever succeeds here.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>The receiver desk, the rail's first entry.</summary>
    public static BuiltinDeskModule Receiver() => new BuiltinDeskModule(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.34",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
        // Modes empty = every mode.
        Modes = System.Array.Empty<string>(),
        Needs = new[] { "rig", "audio.rx" },
        Panels = new[] { "cluster", "rf", "mem", "atr", "rotor" },
    });
}

/// <summary>
/// A built-in tool desk module: a rail entry of kind "tool" needing the rig,
/// nothing of its own to stand up, answering every op with a failure.
/// </summary>
public sealed partial class BuiltinToolModule : ILorralorModule
{
    /// <summary>
    /// The manifest is kept as given; id, rail and needs all come from it unchanged.
    /// </summary>
    public BuiltinToolModule(ModuleManifest manifest) => this.Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;

    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;

    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;

    public object? Snapshot() => null;

    /// <summary>
    /// Same refusal as the desk module: the id and op appear in the failure text.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool desk built here shares one version and needs only the rig; a desk that needs more
    /// has to be built without this helper.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label, string key, string tip, string icon, int order, bool visible) =>
        new BuiltinToolModule(new ModuleManifest
        {
            Id = id, Name = name,
            Version = "3.0.34", Kind = "tool",
            Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip, Icon = icon, Order = order, Visible = visible },
            Needs = new[] { "rig" },
        });

    /// <summary>The four tool desks, all hidden by default (Visible=false).</summary>
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, visible: false),
        Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, visible: false),
        Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx", 170, visible: false),
        Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx", 180, visible: false),
    ];

    /// <summary>The map, log and cluster desks; only the log is shown by default.</summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, visible: false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120, visible: true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, visible: false),
    ];
}
