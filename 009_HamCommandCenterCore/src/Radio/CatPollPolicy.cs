using System;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// TCP poll pacing + fail→NO RESPONSE threshold (Core so non-Windows shells share one telemetry contract).
/// </summary>
public static class CatPollPolicy
{
    public const int SoftFailLimit = 12;
    public const long DialJumpHz = 2500;
    public const int MinPollMs = 750;
    public const int CivMinPollMs = 1000;
    public const int DialMovingPollMs = 2000;

    /// <summary>Max wall wait for one TCP CAT round-trip (CIV gets longer).</summary>
    public static int TcpWaitMs(int timeoutMs, int retry, bool usesCiv)
    {
        var press = HamlibTiming.ResolveTimeoutMs(timeoutMs, usesCiv);
        var attempts = 1 + Math.Clamp(retry, 0, 20);
        // Each attempt takes the resolved timeout, plus one minimum poll gap, kept within 1 s..60
        // s. For example, 500 ms with 2 retries gives 500*3+750 = 2250.
        return Math.Clamp(press * attempts + MinPollMs, CivMinPollMs, 60000);
    }

    /// <summary>Operator poll slider, slowed while the dial is moving (anti-flicker + TCP load).</summary>
    public static int PollIntervalMs(int pollMs, bool dialMoving, bool usesCiv)
    {
        var floor = usesCiv ? CivMinPollMs : MinPollMs;
        var interval = Math.Clamp(pollMs, floor, 10000);
        if (!dialMoving) return interval;
        // A moving dial slows polling to at least 2 s but never speeds it up.
        return Math.Max(interval, DialMovingPollMs);
    }

    public static bool IsDialMoving(long previousHz, long currentHz)
    {
        // A zero or negative frequency means the value is unknown, so it is never counted as
        // motion.
        if (previousHz <= 0 || currentHz <= 0) return false;
        return Math.Abs(currentHz - previousHz) >= DialJumpHz;
    }

    /// <summary>
    /// Only mark NO RESPONSE on blank poll failures when the Hamlib daemon is already up and
    /// the rig has failed <see cref="SoftFailLimit"/> times in a row. Otherwise stay FAILED
    /// (but radio already connected) while the daemon or rig link may still come up.
    /// </summary>
    public static bool ShouldDemoteToNoResponse(int failures, bool daemonRunning) =>
        daemonRunning && failures >= SoftFailLimit;
}
