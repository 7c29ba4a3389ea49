using System;
using System.Linq;
using System.Numerics;

namespace HamCommandCenter.Core.Radio.Sdr;

/// <summary>Live waterfall, fed from the 1.536 MHz stream. A complex radix-2 FFT (iterative bit-reversal butterflies,
/// precomputed twiddles), a Blackman-Harris window for leakage control, and the bins held in frequency order
/// so the centre bin is the LO.</summary>
public sealed class SdrSpectrum
{
    public const int Size = 16384;            // ~94 Hz per bin at 1.536 MHz, ~11 ms of record
    public const int EveryMs = 66;            // ~15 frames/s
    public const double RangeDb = 60;         // span above the local noise floor filling the palette

    private readonly object _gate = new();
    private readonly int _rate;
    private readonly float[] _re = new float[Size], _im = new float[Size];
    private readonly float[] _window;
    private readonly int[] _rev;
    private readonly float[] _cos, _sin;          // twiddles for the forward butterfly
    private readonly double[] _avg = new double[Size];
    private int _fill, _skip;
    private bool _have;
    private double _floor;                        // median power of the averaged frame, linear

    public SdrSpectrum(int rate = SdrDsp.InputRate)
    {
        _rate = rate;
        _window = new float[Size];
        for (int i = 0; i < Size; i++)
        {
            // Symmetric window over Size-1 points.
            double a = 2 * Math.PI * i / (Size - 1);   // Blackman-Harris: -92 dB first sidelobe
            _window[i] = (float)(0.35875 - 0.48829 * Math.Cos(a) + 0.14128 * Math.Cos(2 * a) - 0.01168 * Math.Cos(3 * a));
        }
        _rev = new int[Size];
        int bits = (int)Math.Log2(Size);
        for (int i = 0; i < Size; i++)
        {
            int r = 0, x = i;
            for (int b = 0; b < bits; b++) { r = (r << 1) | (x & 1); x >>= 1; }
            _rev[i] = r;
        }
        _cos = new float[Size / 2]; _sin = new float[Size / 2];
        for (int i = 0; i < Size / 2; i++)
        {
            // Twiddles at exp(-2πi k/Size) for k below Size/2; stage len indexes them with stride
            // Size/len.
            _cos[i] = (float)Math.Cos(-2 * Math.PI * i / Size);
            _sin[i] = (float)Math.Sin(-2 * Math.PI * i / Size);
        }
    }

    /// <summary>Input IQ rate, so the view can place bins in Hz without reaching past the engine for it.</summary>
    public int Rate => _rate;

    /// <summary>Peak bin power across the overlap of <c>from..to</c> (Hz) over the frame's noise floor, in dB.
    /// <c>null</c> until a frame has been taken or when the range lies outside the usable bins.</summary>
    public double? ChannelSnrDb(long loHz, double fromHz, double toHz)
    {
        lock (_gate)
        {
            if (!_have || _floor <= 0) return null;
            double lo = loHz - _rate / 2.0;
            int a = (int)Math.Floor((Math.Min(fromHz, toHz) - lo) / HzPerBin);
            int b = (int)Math.Ceiling((Math.Max(fromHz, toHz) - lo) / HzPerBin);
            // the bins at either end of the capture are kept out
            int guard = 1024;
            // 1024 bins is about 96 kHz at each edge, where the decimation filter roll-off and
            // aliasing distort the power.
            a = Math.Max(a, guard); b = Math.Min(b, Size - guard);
            if (b <= a) return null;
            double max = 0;
            for (int i = a; i < b; i++) max = Math.Max(max, _avg[i]);
            return 10 * Math.Log10(Math.Max(max, 1e-20) / _floor);
        }
    }

    /// <summary>
    /// Start-up skips rate/20 samples, 50 ms at 1.536 MHz.
    /// </summary>
    public void Reset() { lock (_gate) _have = false; _fill = 0; _skip = _rate / 20; }

    public double HzPerBin => (double)_rate / Size;

    /// <summary>Whether at least one averaged frame has been taken.</summary>
    public bool HasData { get { lock (_gate) return _have; } }

    /// <summary>Consume an IQ chunk; returns true when a new frame is ready.</summary>
    public bool Feed(ReadOnlySpan<byte> iq)
    {
        bool ready = false;
        // samples skipped after each record, so records start EveryMs apart
        int gap = _rate / 1000 * EveryMs - Size;

        for (int i = 0; i + 1 < iq.Length; i += 2)
        {
            if (_skip > 0) { _skip--; continue; }   // while skipping, drop samples without deinterleaving or windowing them

            // Samples are stored at their bit-reversed index as they arrive, so Transform can run
            // the butterflies in place without a reorder pass.
            _re[_rev[_fill]] = (iq[i] - 127.4f) / 128f * _window[_fill];
            _im[_rev[_fill]] = (iq[i + 1] - 127.4f) / 128f * _window[_fill];
            if (++_fill >= Size)
            {
                _fill = 0;
                _skip = Math.Max(0, gap);
                Transform();
                ready = true;
            }
        }
        return ready;
    }

    private void Transform()
    {
        for (int len = 2; len <= Size; len <<= 1)
        {
            int half = len >> 1, stride = Size / len;
            for (int block = 0; block < Size; block += len)
            {
                for (int j = 0; j < half; j++)
                {
                    float wC = _cos[j * stride], wS = _sin[j * stride];
                    int i = block + j, k = i + half;
                    float tr = _re[k] * wC - _im[k] * wS, ti = _re[k] * wS + _im[k] * wC;
                    _re[k] = _re[i] - tr; _im[k] = _im[i] - ti;
                    _re[i] += tr; _im[i] += ti;
                }
            }
        }

        lock (_gate)
        {
            for (int i = 0; i < Size; i++)
            {
                // frequency-order index 0 = lowest frequency = FFT bin Size/2
                int src = (i + Size / 2) % Size;
                double p = (double)_re[src] * _re[src] + (double)_im[src] * _im[src];
                // Exponential average keeps 60% of the old frame, smoothing flicker; the first
                // frame seeds it directly.
                _avg[i] = _have ? _avg[i] * 0.6 + p * 0.4 : p;
            }
            // The DC spike at the LO is not a carrier: replace it with the average of its neighbours.
            int dc = Size / 2;
            // Bins ±3 from centre are the nearest taken as clean; all five central bins get their
            // mean.
            double prev = (_avg[dc - 3] + _avg[dc + 3]) / 2;
            for (int o = -2; o <= 2; o++) _avg[dc + o] = prev;
            // Noise floor = median of the frame without the guard bands at either end.
            int margin = 1024;
            var mid = _avg.AsSpan(margin, Size - 2 * margin).ToArray();
            Array.Sort(mid);
            // Upper median of the 14,336 interior bins.
            _floor = mid[mid.Length / 2];
            _have = true;
        }
    }

    /// <summary>Build one waterfall line across the visible <paramref name="spanHz"/> centred at a frequency.
    /// The averaged bins are reduced to the output width.</summary>
    public byte[] Line(long loHz, long centerHz, int spanHz, int bins = 850)
    {
        var line = new byte[bins];
        var db = new double[bins];
        var have = new bool[bins];
        double hz = HzPerBin;
        double lo = loHz - _rate / 2.0;

        lock (_gate)
        {
            // An empty all-zero line is returned before any frame exists.
            if (!_have) return line;

            double perBin = (double)spanHz / bins;
            // the bins near either end of the capture are skipped
            int guard = 1024;
            for (int i = 0; i < bins; i++)
            {
                double f = centerHz - spanHz / 2.0 + perBin * i;
                double p;
                if (perBin <= hz)
                {
                    // Zoomed in past the bin width: interpolate across the two bins that straddle the column's centre.
                    double pos = (f + perBin / 2 - lo) / hz - 0.5;
                    int k = (int)Math.Floor(pos);
                    if (k < guard || k + 1 >= Size - guard) continue;
                    double frac = pos - k;
                    // Linear interpolation between adjacent bins; pos subtracts 0.5 since bin k
                    // covers k..k+1 in frequency.
                    p = _avg[k] * (1 - frac) + _avg[k + 1] * frac;
                }
                else
                {
                    int b0 = (int)Math.Floor((f - lo) / hz);
                    int b1 = (int)Math.Floor((f + perBin - lo) / hz);
                    if (b1 <= b0) b1 = b0 + 1;
                    if (b0 < guard || b1 > Size - guard) continue;
                    p = 0;
                    // Zoomed out, each column shows the strongest bin it covers so narrow signals
                    // do not vanish.
                    for (int b = b0; b < b1; b++) p = Math.Max(p, _avg[b]);
                }
                db[i] = 10 * Math.Log10(p + 1e-20);
                have[i] = true;
            }
        }

        // Anchor on the lower columns rather than the median: the 20th percentile of the painted columns is taken as
        // the noise floor.
        var haveSorted = db.Where((_, i) => have[i]).OrderBy(x => x).ToArray();
        if (haveSorted.Length == 0) return line;
        // Index length/5 is the 20th percentile; e.g. 850 painted columns use the 170th smallest.
        double noiseFloor = haveSorted[haveSorted.Length / 5];
        for (int i = 0; i < bins; i++)
        {
            if (!have[i]) continue;
            // 60 dB spans 0..255, so one step is about 0.235 dB; floor maps to about 13.
            double scaled = (db[i] - noiseFloor + 3) * 255.0 / RangeDb;   // +3 dB so floor is dark, not black
            line[i] = (byte)Math.Clamp(Math.Round(scaled), 0, 255);
        }
        return line;
    }
}
