/*
 * Keeps per-user, per-channel pause state so a failing sync channel is skipped for growing
 * periods. Trip records a failure and sets a pause from a ladder chosen by the failure kind,
 * IsOpen reports whether the pause has passed, Reset forgets the channel, and ListPaused lists
 * unexpired pauses. Every access to the shared dictionary takes one lock, and entries remain after
 * their pause ends until Reset, so later trips keep climbing the ladder.
 */
using System.Collections.Generic;
using System.Linq;

namespace SentinelLogBook.Core.Sync;

public enum ChannelPauseKind
{
    Network,
    Auth,
    Rate,
}

public sealed class ChannelBreakerState
{
    public ChannelPauseKind Kind { get; init; }
    public int FailCount { get; init; }
    public DateTimeOffset PausedUntil { get; init; }
    /// <summary>
    /// Network is the fallback label for any kind other than Auth and Rate.
    /// </summary>
    public string PauseLabel => Kind switch
    {
        ChannelPauseKind.Auth => "paused_auth",
        ChannelPauseKind.Rate => "paused_rate",
        _ => "paused_network",
    };
    public string Reason { get; init; } = "";
}

public sealed class SyncBreakerRegistry
{
    private readonly Dictionary<(Guid UserId, string Channel), ChannelBreakerState> _states = new();
    private readonly object _gate = new();

    private static readonly TimeSpan[] NetworkBackoff =
    [
        TimeSpan.FromMinutes(15),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(6),
    ];

    private static readonly TimeSpan[] AuthRateBackoff =
    [
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(24),
    ];

    public bool IsOpen(Guid userId, string channel)
    {
        lock (_gate)
        {
            if (!_states.TryGetValue((userId, channel), out var state)) return true;
            // A channel with no entry is open; an entry whose pause has passed also reads as open
            // but is kept.
            return DateTimeOffset.UtcNow >= state.PausedUntil;
        }
    }

    public ChannelBreakerState? GetState(Guid userId, string channel)
    {
        lock (_gate)
        {
            _states.TryGetValue((userId, channel), out var state);
            return state;
        }
    }

    public ChannelBreakerState Trip(Guid userId, string channel, ChannelPauseKind kind, string reason)
    {
        lock (_gate)
        {
            var prior = _states.TryGetValue((userId, channel), out var existing) ? existing : null;
            // The count carries over whatever kind earlier failures had: two network trips then an
            // auth trip give count 3 and step min(2, 1) = 1, a 24-hour pause; repeated network
            // trips give 15 minutes, 1 hour, then 6 hours each time after.
            var failCount = (prior?.FailCount ?? 0) + 1;
            var ladder = kind == ChannelPauseKind.Network ? NetworkBackoff : AuthRateBackoff;
            var step = Math.Min(failCount - 1, ladder.Length - 1);
            var state = new ChannelBreakerState
            {
                Kind = kind,
                FailCount = failCount,
                PausedUntil = DateTimeOffset.UtcNow + ladder[step],
                Reason = reason,
            };
            _states[(userId, channel)] = state;
            return state;
        }
    }

    public void Reset(Guid userId, string channel)
    {
        lock (_gate)
        {
            _states.Remove((userId, channel));
        }
    }

    /// <summary>Channels whose pause has not elapsed yet.</summary>
    public IReadOnlyList<(Guid UserId, string Channel, ChannelBreakerState State)> ListPaused()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // The result is copied into a new list inside the lock, so callers can use it after
            // the lock is released.
            return _states
                .Where(kv => kv.Value.PausedUntil > now)
                .Select(kv => (kv.Key.UserId, kv.Key.Channel, kv.Value))
                .ToList();
        }
    }
}
