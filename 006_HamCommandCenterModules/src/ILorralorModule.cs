/*
 * Contract for a pluggable module: manifest, startup against a station, activation, deactivation,
 * snapshots, and named operations with JSON payloads.
 */
using System.Text.Json;

namespace HamCommandCenter.Modules;

public interface ILorralorModule : System.IAsyncDisposable
{
    ModuleManifest Manifest { get; }

    Task StartAsync(IStation station, CancellationToken ct);

    Task ActivateAsync(ActivationReason reason, CancellationToken ct);
    Task DeactivateAsync(CancellationToken ct);

    object Snapshot();

    Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct);

    /// <summary>
    /// Defaults to null unless a module overrides it.
    /// </summary>
    object? Live() { return null; }
}
