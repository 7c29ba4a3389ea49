using System.Collections.Concurrent;

namespace HamCommandCenter.Core;

/// <summary>
/// The cockpit's memory of contacts it has actually logged — the "already logged"
/// marker.
///
/// Process-memory, not persisted: the set clears on relaunch.
///
/// Keyed "call|band" (case-insensitive — callers normalize).
/// </summary>
public sealed class LogMemory
{
    /// <summary>
    /// The comparer makes "K1ABC|20m" and "k1abc|20M" the same key. A repeated Note only refreshes
    /// the timestamp.
    /// </summary>
    public ConcurrentDictionary<string, DateTimeOffset> Recent { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised by <see cref="Raise"/>. Subscribers must marshal to the UI thread.
    /// Callers must invoke Raise() AFTER releasing any lock they hold, so a
    /// subscriber re-entering this set never deadlocks.</summary>
    public event Action? Logged;
    /// <summary>
    /// Invoked on the calling thread. A subscriber that throws stops later subscribers and reaches
    /// the caller.
    /// </summary>
    public void Raise() => Logged?.Invoke();

    public void Note(string key, DateTimeOffset now) => Recent[key] = now;

    /// <summary>Logbook delete: forget one QSO.</summary>
    public void Forget(string key) => Recent.TryRemove(key, out _);
}
