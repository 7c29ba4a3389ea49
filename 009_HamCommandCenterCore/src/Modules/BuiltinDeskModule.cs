/*
 * Stands in for the RX desk in the module graph. Every lifecycle call completes at once, and
 * Snapshot returns null. HandleAsync fails any operation with a reply that names the module id and
 * the op. Receiver builds the fixed manifest with id "rx".
 */
using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>
/// The RX desk, still built in: it answers the module graph but handles no operations.
/// </summary>
public sealed partial class BuiltinDeskModule : ILorralorModule
{
    public ModuleManifest Manifest { get; }

    public BuiltinDeskModule(ModuleManifest manifest) => Manifest = manifest;

    public Task StartAsync(IStation station, CancellationToken ct) => Task.CompletedTask;

    public Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;

    public Task DeactivateAsync(CancellationToken ct) => Task.CompletedTask;

    public object? Snapshot() => null;

    /// <summary>
    /// Fails whatever op is given. For example, op "tune" on the Receiver manifest yields "rx:
    /// still built in, no 'tune'".
    /// </summary>
    public Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail($"{Manifest.Id}: still built in, no '{op}'"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Modes is left empty, and rail order 5 sits below every built-in tool order, which runs from
    /// 110 to 180.
    /// </summary>
    public static BuiltinDeskModule Receiver() => new(new ModuleManifest
    {
        Id = "rx", Name = "RX", Version = "3.0.45",
        Rail = new ModuleRail { Label = "RX", LabelKey = "go.rx", TipKey = "desk.rxTip",
            Icon = "IconTuner", Order = 5 },
        Modes = [], Needs = ["rig", "audio.rx"],
        Panels = ["cluster", "rf", "mem", "atr", "rotor"],
    });
}
