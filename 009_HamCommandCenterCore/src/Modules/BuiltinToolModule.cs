/*
 * Wraps fixed rail entries as modules that do nothing. Lifecycle calls complete immediately,
 * Snapshot returns null, and every operation fails with a message naming the module id and the op.
 * Tool fills a manifest of Kind "tool" that needs "rig". Plugins and All each build new instances
 * from it on every call: four hidden device links, and map, log and cluster, of which only log is
 * visible.
 */
using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// Built-in tools that sit on the rail as modules but handle no operations yet.
/// Their ids are lookup keys and stay as they are.
/// </summary>
public sealed partial class BuiltinToolModule : ILorralorModule
{
    public ModuleManifest Manifest { get; }

    public BuiltinToolModule(ModuleManifest manifest) => Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;

    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;

    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;

    public object? Snapshot() => null;

    /// <summary>
    /// For the "map" tool, op "x" yields "map: still built in, no 'x'".
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool shares Version "3.0.45" and Needs ["rig"]. Only the id, names, rail keys, icon,
    /// order and visibility differ.
    /// </summary>
    private static BuiltinToolModule Tool(
        string id, string name, string label, string key, string tip,
        string icon, int order, bool visible) => new(new ModuleManifest
        {
            Id = id, Name = name, Version = "3.0.45", Kind = "tool",
            Rail = new ModuleRail { Label = label, LabelKey = key, TipKey = tip,
                Icon = icon, Order = order, Visible = visible },
            Needs = ["rig"],
        });

    /// <summary>
    /// Orders step by 10 from 150 to 180, and all four are hidden.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> Plugins() =>
    [
        Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner",
            150, false),
        Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe",
            160, false),
        Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx",
            170, false),
        Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx",
            180, false),
    ];

    /// <summary>
    /// Orders 110, 120 and 130 lie below the Plugins range. Log is the only visible entry.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> All() =>
    [
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap",
            110, false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog",
            120, true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster",
            130, false),
    ];
}
