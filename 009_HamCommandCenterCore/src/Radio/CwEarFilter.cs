using System.Numerics;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// CW audio filter: an IIR bandpass built from a 4th-order lowpass prototype and
/// run as four biquad stages over receive audio samples. The source buffer is
/// never changed; filtered samples are written to a separate destination.
/// </summary>
public sealed class CwEarFilter
{
    public const int Order = 4;
    public const double MinLowHz = 50.0;

    private readonly Func<(bool Enabled, double CenterHz, double WidthHz)> _params;
    private double _center, _width;
    private int _rate;
    // One biquad per stage (direct form I), with state kept between calls so the
    // passband shape never depends on how the host slices the PCM.
    private readonly double[] _b0 = new double[Order], _a1 = new double[Order], _a2 = new double[Order];
    private readonly double[] _x1 = new double[Order], _x2 = new double[Order];
    private readonly double[] _y1 = new double[Order], _y2 = new double[Order];

    public CwEarFilter(Func<(bool Enabled, double CenterHz, double WidthHz)> parameters)
    {
        _params = parameters;
    }

    /// <summary>
    /// Filters <paramref name="pcm"/> into
    /// <paramref name="dst"/>. Returns false when the filter is off for this
    /// slice, so the caller keeps handing out the original buffer untouched.
    /// </summary>
    public bool Process(ReadOnlySpan<short> pcm, int rate, Span<short> dst)
    {
        (bool Enabled, double CenterHz, double WidthHz) cfg;
        try { cfg = _params(); }
        catch { return false; }

        // Off, zero or negative settings, or a top edge at or past Nyquist, leave audio
        // unfiltered; the state is cleared so a later restart begins from silence.
        if (!cfg.Enabled || rate <= 0 || cfg.WidthHz <= 0 || cfg.CenterHz <= 0
            || cfg.CenterHz + cfg.WidthHz / 2 >= rate / 2.0)
        {
            if (_rate != 0) Reset();
            return false;
        }

        // A drift of half a hertz or less keeps the current coefficients, so small jitter in the
        // settings does not redesign the filter on every slice.
        if (rate != _rate || Math.Abs(cfg.CenterHz - _center) > 0.5 || Math.Abs(cfg.WidthHz - _width) > 0.5)
            Design(rate, cfg.CenterHz, cfg.WidthHz);

        for (var n = 0; n < pcm.Length; n++)
        {
            var v = (double)pcm[n];
            for (var s = 0; s < Order; s++)
            {
                // The bandpass numerator is (1, 0, -1) scaled by b0, so only x[n] - x[n-2] enters
                // the sum.
                var y = _b0[s] * (v - _x2[s]) - _a1[s] * _y1[s] - _a2[s] * _y2[s];
                _x2[s] = _x1[s]; _x1[s] = v;
                _y2[s] = _y1[s]; _y1[s] = y;
                v = y;
            }
            // Gain near the passband can push past 16 bits, so the output is rounded and clamped,
            // never wrapped.
            dst[n] = (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue);
        }
        return true;
    }

    /// <summary>
    /// Builds the bandpass from a lowpass prototype: the band edges are
    /// pre-warped (2·fs·tan(πf/fs)), then the lowpass-to-bandpass transform
    /// (s -&gt; (s² + ω₀²) / (Δω·s)) is applied.
    /// </summary>
    private void Design(int rate, double center, double width)
    {
        // With the rate unchanged, the history is kept across a retune so the audio does not
        // click; a new rate starts from zero.
        var resume = rate == _rate;
        _rate = rate;
        _center = center;
        _width = width;

        // The low edge is held at 50 Hz at least; for example, center 100 and width 300 gives a
        // band of 50 to 250 Hz, not -50.
        var low = Math.Max(MinLowHz, center - width / 2.0);
        var high = center + width / 2.0;
        // This is the bilinear constant 2·fs, so the cutoff maps exactly after pre-warping.
        var fs = 2.0 * rate;
        var wLow = fs * Math.Tan(Math.PI * low / rate);
        var wHigh = fs * Math.Tan(Math.PI * high / rate);
        var w0sq = wLow * wHigh;
        var bw = wHigh - wLow;

        var filled = 0;
        // Four prototype poles each give a conjugate pair; keeping the upper-half root of each
        // fills exactly four stages.
        for (var k = 0; k < 4; k++)
        {
            // Lowpass prototype pole: unit circle at (2k+5)π/8, stretched to
            // the bandpass half-bandwidth.
            var pole = Complex.FromPolarCoordinates(1.0, Math.PI * (2 * k + 4 + 1) / 8) * (bw / 2.0);
            var disc = Complex.Sqrt(pole * pole - w0sq);
            foreach (var root in new[] { pole + disc, pole - disc })
            {
                if (root.Imaginary <= 0 || filled >= Order) continue;  // one per conjugate pair
                // s -> (s^2 + w0^2) / (bw * s): numerator (1, 0, w0^2),
                // denominator (bw, -2*root, |root|^2); normalise a0 to 1.
                var den = -2.0 * root.Real;
                var den0 = root.Magnitude * root.Magnitude;
                var a0 = fs * fs + den * fs + den0;
                _b0[filled] = bw * fs / a0;
                _a1[filled] = (2 * den0 - 2 * fs * fs) / a0;
                _a2[filled] = (fs * fs - den * fs + den0) / a0;
                if (!resume)
                    _x1[filled] = _x2[filled] = _y1[filled] = _y2[filled] = 0;
                filled++;
            }
        }
    }

    private void Reset()
    {
        _rate = 0;
        Array.Clear(_x1); Array.Clear(_x2); Array.Clear(_y1); Array.Clear(_y2);
    }
}
