using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>The radio's RX gain and the VU meter of its received audio.</summary>
public static class RadioRxLevel
{
    public const string SettingKey = "radio.rxGain";
    public const int MinDb = -30, MaxDb = 30;
    /// <summary>One VU smooths over this long — a display that jumps per read is one you can't read.</summary>
    public const double SmoothSeconds = 0.3;
    /// <summary>How long after the last sample a VU counts as silence, so the meter does not stay
    /// stuck wherever the last sample was.</summary>
    public const int SilentMs = 1500;

    private static readonly object Gate = new();
    private static int _gainDb;
    private static double _gain = 1.0;
    private static double _power;           // mean square, smoothed
    private static long _lastAt;

    /// <summary>
    /// Setting the gain clamps it to -30..+30 dB and stores the linear factor; for example +6 dB
    /// gives about 1.995 and -20 dB gives 0.1.
    /// </summary>
    public static int GainDb
    {
        get { lock (Gate) return _gainDb; }
        set
        {
            var clamped = Math.Clamp(value, MinDb, MaxDb);
            lock (Gate) { _gainDb = clamped; _gain = Math.Pow(10.0, clamped / 20.0); }
        }
    }

    /// <summary>
    /// A stored setting: anything that is not a number is 0 and an out-of-range one is clamped
    /// into range.
    /// </summary>
    public static int Parse(string? text)
        => int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var db)
            ? Math.Clamp(db, MinDb, MaxDb)
            : 0;

    /// <summary>
    /// Turn <paramref name="pcm"/> in place by the selected gain and feed its VU.
    /// Saturation is a clamp to the 16-bit range.
    /// </summary>
    public static void Process(Span<short> pcm, int rate)
    {
        if (pcm.IsEmpty)
            return;
        double g;
        lock (Gate) g = _gain;
        double sum = 0;
        // At unity gain the samples are left untouched and only measured.
        if (Math.Abs(g - 1.0) < 1e-6)
        {
            foreach (var s in pcm) sum += (double)s * s;   // the common case (0 dB): measure only
        }
        else
        {
            for (var i = 0; i < pcm.Length; i++)
            {
                // Example: 20000 at +6 dB becomes about 39905, which clamps to 32767.
                var v = (short)Math.Clamp((int)Math.Round(pcm[i] * g), short.MinValue, short.MaxValue);
                pcm[i] = v;
                sum += (double)v * v;
            }
        }
        // The block length in seconds sets how far the smoothing moves, so the meter behaves the
        // same whatever the read size.
        Note(sum / pcm.Length, (double)pcm.Length / Math.Max(1, rate));
    }

    private static void Note(double meanSquare, double seconds)
    {
        // Example: a 0.1 s block gives k = 1 - e^(-1/3), about 0.28 of the way toward the new mean
        // square.
        var k = 1 - Math.Exp(-Math.Max(0, seconds) / SmoothSeconds);
        lock (Gate)
        {
            // The first block after more than SilentMs without audio sets the level directly
            // instead of smoothing toward it.
            _power = Environment.TickCount64 - _lastAt > SilentMs
                ? meanSquare                // returning from silence: no ramp up out of zero
                : _power + k * (meanSquare - _power);
            _lastAt = Environment.TickCount64;
        }
    }

    /// <summary>The smoothed RX level as 0..100. Zero when nothing has been heard for
    /// <see cref="SilentMs"/>.</summary>
    public static int Vu
    {
        get
        {
            double power;
            long at;
            lock (Gate) { power = _power; at = _lastAt; }
            // A tick of 0 means nothing has been measured since start or Reset.
            if (at == 0 || Environment.TickCount64 - at > SilentMs)
                return 0;
            var rms = Math.Sqrt(Math.Max(0, power));
            // dBFS against full scale of a 16-bit sample; below one step the meter reads 0.
            return rms < 1 ? 0 : Ft8AudioLevel.PercentFromDbfs(20.0 * Math.Log10(rms / 32768.0));
        }
    }

    /// <summary>Restores the initial state, for tests.</summary>
    internal static void Reset()
    {
        lock (Gate) { _power = 0; _lastAt = 0; }
        GainDb = 0;
    }
}
