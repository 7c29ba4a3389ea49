using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// Los paneles nativos empaquetados como módulos: el receptor (RX). Todavía no
/// atienden órdenes; cualquier operación responde con un fallo.
/// </summary>
public sealed partial class BuiltinDeskModule : ILorralorModule
{
    /// <summary>
    /// The manifest is stored as given. The static factories are what fill in id, version and rail.
    /// </summary>
    public BuiltinDeskModule(ModuleManifest manifest) { Manifest = manifest; }

    /// <summary>
    /// Start, activation and deactivation hold no resources and complete at once, so they can be
    /// called in any order or more than once.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// There is no state to capture, so the snapshot is always null.
    /// </summary>
    public object? Snapshot() => null;
    /// <summary>
    /// Every operation is answered with a failed reply that carries the manifest id and the
    /// requested op, rather than an exception, so callers always get a reply.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>El RECEPTOR ("RX") como módulo.</summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.26",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
        Modes = Array.Empty<string>(), Needs = new[] { "rig", "audio.rx" },
        Panels = new[] { "cluster", "rf", "mem", "atr", "rotor" },
    });
}

/// <summary>
/// Los otros paneles nativos, empaquetados igual que el RECEPTOR como módulos de
/// tipo herramienta. Map y Cluster siguen OCULTOS del rail; Log se ve en él.
/// </summary>
public sealed partial class BuiltinToolModule : ILorralorModule
{
    public BuiltinToolModule(ModuleManifest manifest) { Manifest = manifest; }

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Same null snapshot as the receiver, since a tool keeps no state.
    /// </summary>
    public object? Snapshot() => null;
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool gets Kind "tool" and needs only "rig". Modes and Panels are left unset here,
    /// unlike the receiver, which sets them explicitly.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label, string key, string tip,
        string icon, int order, bool visible) => new(new ModuleManifest
    {
        Id = id, Name = name, Version = "3.0.26", Kind = "tool",
        Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip, Icon = icon, Order = order, Visible = visible },
        Needs = new[] { "rig" },
    });

    // Los paneles de dispositivo (ATR-1000, rotor, SCU e Icom) como paquetes opcionales.
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        // Sin rail (`Visible = false`): se encienden desde el rail del dispositivo.
        Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, false),
        Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, false),
        Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx", 170, false),
        Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx", 180, false),
    ];

    /// <summary>
    /// Only "log" passes visible true, so it is the only one of these on the rail. Orders 110 to
    /// 130 sort after the receiver's 5 and before the device helpers' 150 to 180.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        // Del programa: Log/Mapa/Cluster valen para cualquier radio; sólo Log se ve en el rail.
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120, visible: true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, false),
    ];
}
