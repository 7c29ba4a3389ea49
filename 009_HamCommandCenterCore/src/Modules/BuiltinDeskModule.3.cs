/*
 * Two module classes satisfy the ILorralorModule contract without behaviour of their own. Their
 * lifecycle calls finish at once, Snapshot gives null, and HandleAsync rejects every op with a
 * failure reply naming the manifest id. What sets them apart is the manifest data from their
 * static factories: one receive desk, and tool manifests that share a version and need "rig".
 */
using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

public sealed partial class BuiltinDeskModule : ILorralorModule
{
    /// <summary>
    /// HandleAsync builds its error text from Manifest.Id, so a null manifest here would make that
    /// call throw.
    /// </summary>
    public BuiltinDeskModule(ModuleManifest manifest) => Manifest = manifest;

    /// <summary>
    /// Start, activate and deactivate ignore their arguments, including the token, and return
    /// completed tasks, so a caller awaiting them carries on at once.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// A null snapshot leaves nothing for the caller to store for this module.
    /// </summary>
    public object? Snapshot() => null;

    /// <summary>
    /// The reply comes as an already completed task; for example, op "tune" on the receive desk
    /// yields "rx: still built in, no 'tune'".
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    /// <summary>
    /// Nothing is held, so disposal has nothing to release.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Builds the manifest of the built-in receive desk.</summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.31",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip",
                                 Icon = "IconTuner", Order = 5 },
        Modes = Array.Empty<string>(),
        Needs = new[] { "rig", "audio.rx" },
        Panels = new[] { "cluster", "rf", "mem", "atr", "rotor" }
    });
}

/// <summary>Non-desk built-in tools.</summary>
public sealed partial class BuiltinToolModule : ILorralorModule
{
    public BuiltinToolModule(ModuleManifest manifest) => Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;

    /// <summary>
    /// For example, op "open" on the log tool yields "log: still built in, no 'open'".
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool gets Kind "tool" and needs only "rig". Unlike Receiver, rail visibility comes
    /// from the caller, and Modes and Panels are left unset.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label,
                                          string key, string tip, string icon, int order, bool visible) =>
        new(new ModuleManifest
        {
            Id = id, Name = name, Version = "3.0.31", Kind = "tool",
            Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip,
                                     Icon = icon, Order = order, Visible = visible },
            Needs = new[] { "rig" }
        });

    /// <summary>The backend-registered operating tools.</summary>
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr",    "ATR-1000",       "ATR",    "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, visible: false),
        Tool("rotor",  "G5500",          "ROT",    "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, visible: false),
        Tool("scu",    "OpenSCU",        "SCU",    "radio.link.scu", "radio.link.scu", "IconTx",    170, visible: false),
        Tool("icom",   "IcomLink",     "ICOM",   "radio.link.icom", "radio.link.icom", "IconTx",    180, visible: false),
    ];

    /// <summary>Built-ins that are not desks at all.</summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, visible: false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120, visible: true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, visible: false),
    ];
}
