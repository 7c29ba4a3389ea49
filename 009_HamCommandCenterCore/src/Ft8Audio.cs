namespace HamCommandCenter.Core;

/// <summary>One audio device pair for the digital modes: receive at SampleRate, transmit at 12 kHz.</summary>
public interface IFt8AudioIo : IDisposable
{
    int SampleRate { get; }

    /// <summary>Which device (or door) this is, for the operator.</summary>
    string Hint { get; }

    bool TryStart(out string error);

    void Stop();

    /// <summary>Reads received samples, blocking until some arrive or the token cancels; returns how many.</summary>
    int Read(Span<short> dest, CancellationToken ct);

    /// <summary>Queues 12 kHz transmit samples.</summary>
    void Write(ReadOnlySpan<short> pcm12k);

    /// <summary>Drops transmit audio not played yet.</summary>
    void CancelTx();
}

/// <summary>Audio levels as percent (0-100) of full scale.</summary>
public static class Ft8AudioLevel
{
    public static int Clamp(int percent) => Math.Clamp(percent, 0, 100);

    /// <summary>Scales samples in place by a percent (0 silences, 100 leaves them).</summary>
    public static void Scale(Span<short> pcm, int percent)
    {
        var p = Clamp(percent);
        if (p == 100) return;
        for (var i = 0; i < pcm.Length; i++) pcm[i] = (short)(pcm[i] * p / 100);
    }

    /// <summary>A level in dBFS on the 60 dB meter: -60 dBFS or less is 0, 0 dBFS is 100.</summary>
    public static int PercentFromDbfs(double dbfs) =>
        double.IsNaN(dbfs) ? 0 : Clamp((int)Math.Round((dbfs + 60) / 60 * 100));

    /// <summary>The receive gain for a radio's built-in USB codec, in percent. The codecs are set up at
    /// the radio, so the console passes them at unity.</summary>
    public static int RadioCodecPercent(string? rigTypeName) => 100;
}

/// <summary>PCM rate conversions between the card rate (48 kHz) and the digital-mode rate (12 kHz).</summary>
public static class Ft8Pcm
{
    /// <summary>48 kHz to 12 kHz: each output sample is the mean of four (a simple anti-alias filter).</summary>
    public static int Decimate4(ReadOnlySpan<short> pcm48, Span<short> dest)
    {
        var n = Math.Min(pcm48.Length / 4, dest.Length);
        for (var i = 0; i < n; i++)
            dest[i] = (short)((pcm48[4 * i] + pcm48[4 * i + 1] + pcm48[4 * i + 2] + pcm48[4 * i + 3]) / 4);
        return n;
    }

    /// <summary>Any rate to 12 kHz mono: 48 kHz decimates by four, 12 kHz copies, other rates interpolate linearly.</summary>
    public static int To12k(ReadOnlySpan<short> pcm, int rate, Span<short> dest)
    {
        if (rate == 48_000) return Decimate4(pcm, dest);
        if (rate == 12_000)
        {
            var c = Math.Min(pcm.Length, dest.Length);
            pcm[..c].CopyTo(dest);
            return c;
        }
        if (rate <= 0 || pcm.IsEmpty) return 0;
        var step = rate / 12_000d;
        var count = Math.Min(dest.Length, (int)(pcm.Length / step));
        for (var i = 0; i < count; i++)
        {
            var pos = i * step;
            var k = (int)pos;
            var next = Math.Min(k + 1, pcm.Length - 1);
            dest[i] = (short)(pcm[k] + (pcm[next] - pcm[k]) * (pos - k));
        }
        return count;
    }

    /// <summary>12 kHz to 48 kHz, interpolating linearly between neighbours.</summary>
    public static int To48k(ReadOnlySpan<short> pcm12, Span<short> dest48)
    {
        var n = Math.Min(pcm12.Length, dest48.Length / 4);
        for (var i = 0; i < n; i++)
        {
            var a = pcm12[i];
            var b = i + 1 < pcm12.Length ? pcm12[i + 1] : a;
            for (var j = 0; j < 4; j++) dest48[4 * i + j] = (short)(a + (b - a) * j / 4);
        }
        return n * 4;
    }
}

/// <summary>Keeps an audio spectrum readable as band conditions change: a slowly moving noise floor and
/// the span above it that the display covers.</summary>
public sealed class Ft8SpectrumAgc
{
    public double FloorDb { get; private set; } = double.NaN;
    public double RangeDb { get; set; } = 40;

    /// <summary>Follows the floor: fast down, slow up.</summary>
    public void Observe(double floorDb)
    {
        if (double.IsNaN(FloorDb)) FloorDb = floorDb;
        else FloorDb += (floorDb - FloorDb) * (floorDb < FloorDb ? 0.3 : 0.05);
    }
}

/// <summary>The audio spectrum of 12 kHz audio: an in-place FFT and display bins 0-100 over 0-5000 Hz.</summary>
public static class Ft8Spectrum
{
    public const int Rate = 12_000;
    public const int TopHz = 5_000;

    /// <summary>In-place radix-2 FFT; the length must be a power of two.</summary>
    public static void Transform(double[] re, double[] im)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2 * Math.PI / len;
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (var i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (var k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    var tr = re[b] * cr - im[b] * ci;
                    var ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                    var ncr = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = ncr;
                }
            }
        }
    }

    /// <summary>Fills bins (0-100 each) spanning 0 to TopHz from the newest samples of a 12 kHz window,
    /// scaled against the AGC's floor.</summary>
    public static void Fill(ReadOnlySpan<short> window, int[] bins, Ft8SpectrumAgc agc)
    {
        Array.Clear(bins);
        var size = 1;
        while (size * 2 <= window.Length && size < 4096) size *= 2;
        if (size < 64) return;
        var re = new double[size];
        var im = new double[size];
        var start = window.Length - size;
        for (var i = 0; i < size; i++)
            re[i] = window[start + i] / 32768.0 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (size - 1)));
        Transform(re, im);
        var db = new double[bins.Length];
        var binHz = (double)Rate / size;
        for (var b = 0; b < bins.Length; b++)
        {
            var k = Math.Clamp((int)Math.Round((b + 0.5) * TopHz / bins.Length / binHz), 1, size / 2 - 1);
            db[b] = 10 * Math.Log10(re[k] * re[k] + im[k] * im[k] + 1e-12);
        }
        var sorted = db.Order().ToArray();
        agc.Observe(sorted[sorted.Length / 4]);
        for (var b = 0; b < bins.Length; b++)
            bins[b] = Math.Clamp((int)Math.Round((db[b] - agc.FloorDb) / agc.RangeDb * 100), 0, 100);
    }
}

/// <summary>Audio-layer texts; the app points Lookup at its localizer.</summary>
public static class AudioText
{
    public static Func<string, string> Lookup { get; set; } = key => key;

    public static string T(string key) => Lookup(key);
}
