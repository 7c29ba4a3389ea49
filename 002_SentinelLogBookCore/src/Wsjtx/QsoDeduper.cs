using System.Collections.Concurrent;
using SentinelLogBook.Core.Adif;

namespace SentinelLogBook.Core.Wsjtx;

/// <summary>
/// Rejects repeat deliveries of one WSJT-X QSO within a window, so one QSO
/// arriving as several messages is accepted once. A QSO with the same identity
/// is accepted again only once the window has passed since it was last accepted.
/// </summary>
public sealed class QsoDeduper
{
    private readonly long _windowTicks;
    /// <summary>
    /// Identities compare case-insensitively, so case differences in a call still count as a
    /// repeat.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _seen = new(StringComparer.OrdinalIgnoreCase);

    public QsoDeduper(TimeSpan? window = null) =>
        _windowTicks = (window ?? TimeSpan.FromSeconds(20)).Ticks;

    public bool Accept(IReadOnlyDictionary<string, string> fields)
    {
        var identity = WsjtxQsoMapper.Identity(fields);
        // Records without an identity are rejected outright rather than accepted unchecked.
        if (string.IsNullOrWhiteSpace(identity))
            return false;

        var now = DateTime.UtcNow.Ticks;
        // Pruning on every call bounds the dictionary to identities seen within one window.
        Prune(now);

        // The window runs from the last acceptance only; rejected repeats do not extend it.
        if (_seen.TryGetValue(identity, out var last) && now - last < _windowTicks)
            return false;

        _seen[identity] = now;
        return true;
    }

    private void Prune(long now)
    {
        foreach (var (key, ticks) in _seen)
        {
            if (now - ticks > _windowTicks)
                _seen.TryRemove(key, out _);
        }
    }
}
