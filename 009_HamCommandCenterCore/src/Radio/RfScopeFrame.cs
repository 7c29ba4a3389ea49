namespace HamCommandCenter.Core.Radio;

/// <summary>One RF-space scope frame: 850 bins spanning a real frequency window
/// [<see cref="LowHz"/>, <see cref="HighHz"/>]. The window edges are authoritative — use
/// <see cref="HzAt"/>, never <c>center ± span/2</c>, since a receiver's usable span can be
/// asymmetric and a uniform grid would misplace markers.</summary>
public sealed record RfScopeFrame(int Generation, uint CenterHz, int SpanHz, RfScopeMode Mode,
                                  uint LowHz, uint HighHz, byte[] Level, long UtcTicks)
{
    public const int Bins = 850;
    /// <summary>True when <see cref="CenterHz"/> is a real known frequency. False means "no center"
    /// — the amplitude trace remains usable, the frequency-aware overlay gets suppressed.</summary>
    public bool HasCenter => AfScopeFrame.DialOk(CenterHz);

    /// <summary>Frequency at fractional x ∈ [0, 1] across the frame's actual window.</summary>
    public uint HzAt(double x)
    {
        // A zero or inverted window falls back to SpanHz, and to at least 1 Hz, so HzAt always
        // spreads across some width.
        uint width = HighHz > LowHz ? HighHz - LowHz : (uint)System.Math.Max(SpanHz, 1);
        double u = x < 0 ? 0 : (x > 1 ? 1 : x);
        // x is clamped to [0, 1]; for a window of 14,177,500..14,225,500, x = 0.5 gives
        // 14,201,500.
        return LowHz + (uint)System.Math.Round(u * width);
    }
}
