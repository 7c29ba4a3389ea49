/*
 * Both classes implement a module interface without doing any work: start, activate, deactivate
 * and dispose complete at once, Snapshot returns null, and HandleAsync always replies with a
 * failure that names the module id and the requested op. What each instance carries is its
 * manifest, which is fixed at construction. The desk module is created for RX, which needs the rig
 * and receive audio and lists its panels. Tool modules come from one shared factory, and Plugins
 * and All build a fresh array of instances on every call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>Desk integrato: dichiara il proprio manifesto ma non gestisce alcuna operazione —
/// ogni richiesta risponde con un errore.</summary>
public sealed partial class BuiltinDeskModule : ILorralorModule
{
    /// <summary>
    /// Manifest is assigned only here, and both the reply text and all metadata are read from it.
    /// </summary>
    public BuiltinDeskModule(ModuleManifest manifest) => Manifest = manifest;
    /// <summary>
    /// Lifecycle calls complete synchronously and keep no state, so they can be called in any order
    /// or repeatedly.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    /// <summary>
    /// Never throws for any op or message; for example, op "tune" on Receiver yields the failure
    /// text "rx: still built in, no 'tune'".
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail(Manifest.Id + ": still built in, no '" + op + "'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>RX: richiede la radio e l'audio di ricezione.</summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.36",
        Modes = Array.Empty<string>(),
        Needs = new[] { "rig", "audio.rx" },
        Rail = new ModuleRail { Label = "RX",
            LabelKey = "go.rx", TipKey = "desk.rxTip", Icon = "IconTuner", Order = 5 },
        Panels = new[] { "cluster", "rf", "mem", "atr", "rotor" },
    });
}

/// <summary>Tool integrate: ognuna dichiara la propria voce di menu e di cosa ha bisogno,
/// ma non gestisce alcuna operazione.</summary>
public sealed partial class BuiltinToolModule : ILorralorModule
{
    public BuiltinToolModule(ModuleManifest manifest) => Manifest = manifest;
    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public object? Snapshot() => null;
    /// <summary>
    /// Same failure pattern; for example, op "open" on the log tool gives "log: still built in, no
    /// 'open'".
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail(Manifest.Id + ": still built in, no '" + op + "'"));
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Every tool gets Kind "tool", the same version and a single need, "rig"; Modes and Panels are
    /// not set here.
    /// </summary>
    static BuiltinToolModule Tool(string id, string name, string label, string key, string tip, string icon,
                                  int order, bool visible) => new(new ModuleManifest
    {
        Id = id, Name = name, Version = "3.0.36", Kind = "tool",
        Rail = new ModuleRail
        {
            Label = label, LabelKey = key, TipKey = tip, Icon = icon, Order = order, Visible = visible,
        },
        Needs = new[] { "rig" },
    });

    /// <summary>
    /// All four are hidden from the rail, with orders 150 to 180, above every order in All.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> Plugins() => new[]
    {
        Tool("atr", "ATR-1000", "ATR", "digi.sideAtr", "digi.sideAtrTip", "IconTuner", 150, false),
        Tool("rotor", "G5500", "ROT", "digi.sideRot", "digi.sideRotTip", "IconGlobe", 160, false),
        Tool("scu", "OpenSCU", "SCU", "radio.link.scu", "radio.link.scu", "IconTx", 170, false),
        Tool("icom", "IcomLink", "ICOM", "radio.link.icom", "radio.link.icom", "IconTx", 180, false),
    };

    /// <summary>
    /// Of these three tools, only "log" is visible.
    /// </summary>
    public static IEnumerable<BuiltinToolModule> All() => new[]
    {
        Tool("map", "MAP", "MAP", "desk.map", "desk.mapTip", "IconMap", 110, false),
        Tool("log", "LOG", "LOG", "desk.log", "desk.logTip", "IconLog", 120, true),
        Tool("cluster", "CLUSTER", "CLUSTER", "nav.cluster", "desk.clusterTip", "IconCluster", 130, false),
    };
}
