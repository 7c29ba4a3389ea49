/*
 * Counts requests per remote IP in fixed one-minute windows held in a concurrent dictionary, and
 * reports whether the caller is still within PerMinute.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace SentinelLogBook.Host.Api;

/// <summary>
/// Best-effort per-client-IP request counter over one-minute windows.
/// </summary>
public sealed class RequestGate
{
    /// <summary>Maximum requests per IP per one-minute window.</summary>
    public const int PerMinute = 600;

    private readonly ConcurrentDictionary<string, (long Window, int Count)> _hits = new();

    public bool Allow(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "local";
        var window = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        var entry = _hits.AddOrUpdate(
            ip,
            _ => (window, 1),
            (_, current) => current.Window == window
                ? (window, current.Count + 1)
                : (window, 1));
        // Request 601 in a window and every later one return false until the next minute resets
        // the count to 1.
        return entry.Count <= PerMinute;
    }
}
