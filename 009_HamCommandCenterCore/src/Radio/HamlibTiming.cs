using System;

namespace HamCommandCenter.Core.Radio;

/// <summary>Per-read timeout for <see cref="HamlibTcpClient"/>; CI-V rigs get at least 2s for a reply.</summary>
public static class HamlibTiming
{
    public const int CivMinTimeoutMs = 2_000;

    public static int ResolveTimeoutMs(int timeoutMs, bool usesCiv)
    {
        // Any request is held within 100 ms to 30 s; e.g. 50 becomes 100, and with CI-V that
        // becomes 2000.
        var clamped = Math.Clamp(timeoutMs, 100, 30_000);
        if (!usesCiv)
        {
            return clamped;
        }
        return Math.Max(clamped, CivMinTimeoutMs);
    }
}
