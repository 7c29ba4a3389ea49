using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// The receiver, as a module. It is still built in, so every command it is
/// sent is refused.
public sealed partial class BuiltinDeskModule : ILorralorModule, IAsyncDisposable
{
    public BuiltinDeskModule(ModuleManifest manifest) { Manifest = manifest; }

    /// <summary>
    /// Start, activation and deactivation do nothing and complete at once, so the host can drive
    /// the full lifecycle without waiting on this module.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// There is no state to report, so the snapshot is null even though the signature promises an
    /// object; callers must not assume a non-null result.
    /// </summary>
    public object Snapshot() => null!;

    /// <summary>
    /// Every op fails with a reply naming the module id and the op, so a caller sees which built-in
    /// module refused which command instead of a thrown exception.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// Receiver — the operating desk, recast as a module. It needs the rig and
    /// the receive audio, and hosts the cluster, RF, memory, tuner and rotor panels.
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.21",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip",
                                Icon = "IconTuner", Order = 5 },
        Modes = System.Array.Empty<string>(),
        Needs = new[] { "rig", "audio.rx" },
        Panels = new[] { "cluster", "rf", "mem", "atr", "rotor" }
    });
}

/// Receivers and their peers — MAP, LOG, CLUSTER, ATR, ROT, OpenSCU,
/// IcomLink — recast as modules.
public sealed partial class BuiltinToolModule : ILorralorModule, IAsyncDisposable
{
    /// <summary>
    /// The manifest is supplied by the factory methods below; the module keeps it as given and
    /// takes its id from it.
    /// </summary>
    public BuiltinToolModule(ModuleManifest manifest) { Manifest = manifest; }

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object Snapshot() => null!;

    /// <summary>
    /// Same refusal as the receiver: the reply carries the tool's id and the op, and nothing is
    /// ever handled.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool gets the same version and kind and needs only the rig, so adding a tool with
    /// other needs means building its manifest elsewhere. Rail order values step by ten, which
    /// leaves room to slot new buttons between existing ones.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label, string key,
                                          string tip, string icon, int order, bool visible)
        => new(new ModuleManifest
        {
            Id = id, Name = name, Version = "3.0.21", Kind = "tool",
            Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip, Icon = icon,
                                    Order = order, Visible = visible },
            Needs = new[] { "rig" }
        });

    /// Tools that are offered as plugins: the tuner, the rotator and the two
    /// radio links, each with its own rail button, hidden by default.
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr",     "ATR-1000",  "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, visible: false),
        Tool("rotor",   "G5500",     "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, visible: false),
        // OpenSCU — its own rail button.
        Tool("scu",     "OpenSCU",   "SCU", "radio.link.scu",  "radio.link.scu",   "IconTx",    170, visible: false),
        // IcomLink — its own rail button.
        Tool("icom",    "IcomLink",  "ICOM", "radio.link.icom", "radio.link.icom", "IconTx",    180, visible: false),
    ];

    /// The built-in tools on the rail; only the log is shown by default.
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map",     "MAP",     "MAP",     "desk.map",     "desk.mapTip",     "IconMap",     110, visible: false),
        Tool("log",     "LOG",     "LOG",     "desk.log",     "desk.logTip",     "IconLog",     120, true),
        // CLUSTER is a regular tool — on the rail, off by default.
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, visible: false),
    ];
}
