using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// Desk de radio nativo, registrado como modulo a partir de um manifesto
/// escrito no C#. Nao tem logica propria: toda operacao responde que o desk
/// ainda e embutido.
/// </summary>
public sealed partial class BuiltinDeskModule : ILorralorModule, IAsyncDisposable
{
    /// <summary>
    /// The manifest is kept as given; its Id is what every failure reply shows.
    /// </summary>
    public BuiltinDeskModule(ModuleManifest manifest) => Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Null means there is no state to save or restore for this desk.
    /// </summary>
    public object? Snapshot() => null;

    /// <summary>
    /// Every op fails with the module id and the op name, whatever msg holds; msg and ct are never
    /// read.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Factory for the single receiver desk, id "rx", rail order 5, ahead of every tool rail.
    /// </summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx",
        Name = "RX",
        Version = "3.0.32",
        Rail = new ModuleRail
        {
            Label = "RX",
            LabelKey = "go.rx",
            TipKey = "desk.rxTip",
            Icon = "IconTuner",
            Order = 5
        },
        // Desk de radio, nao declara modo nenhum.
        Modes = [],
        Needs = ["rig", "audio.rx"],
        Panels = ["cluster", "rf", "mem", "atr", "rotor"]
    });
}

/// <summary>
/// Rails auxiliares e plugins de dispositivo embutidos, com a art 'tool'.
/// Cada um nasce de um manifesto proprio com rotulo, dica, icone, ordem e
/// visibilidade no rail.
/// </summary>
public sealed partial class BuiltinToolModule : ILorralorModule, IAsyncDisposable
{
    /// <summary>
    /// The manifest is kept as given; its Id is what every failure reply shows.
    /// </summary>
    public BuiltinToolModule(ModuleManifest manifest) => Manifest = manifest;

    /// <summary>
    /// Lifecycle calls finish at once and do nothing, so the host can start, activate or stop these
    /// tools in any order.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;

    /// <summary>
    /// Every op fails with the module id and the op name, so the caller can see which built-in tool
    /// got the request; msg and ct are never read.
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// All tools share version, kind 'tool' and one need, "rig"; only rail fields and visibility
    /// differ per call.
    /// </summary>
    private static BuiltinToolModule Tool(string id, string name, string label, string key,
        string tip, string icon, int order, bool visible) => new(new ModuleManifest
    {
        Id = id,
        Name = name,
        Version = "3.0.32",
        Kind = "tool",
        Rail = new ModuleRail
        {
            Label = label,
            LabelKey = key,
            TipKey = tip,
            Icon = icon,
            Order = order,
            Visible = visible
        },
        Needs = ["rig"]
    });

    /// Os plugins-unidade, todos apagados por padrao.
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, false),
        Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, false),
        Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx", 170, false),
        Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx", 180, false)
    ];

    /// Os rails auxiliares; so o LOG nasce visivel.
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120, true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, false)
    ];
}
