namespace HamCommandCenter.Core.Radio;
/// <summary>
/// AF-tap scope frame builder. Windows the audio spectrum around the dial
/// according to the sideband of the current mode.
/// </summary>
public static class AfScopeFrame
{
    /// <summary>
    /// None means the mode has no usable audio window; TryMap and TryBuild then return false.
    /// </summary>
    public enum AfSideband { None, Usb, Lsb, CwUsb, CwLsb }

    public const int SampleRate = 12_000;
    public const int FftSize = 4096;
    public const int DefaultSpanHz = 3000;
    public const uint MinDialHz = 30_000;
    public const uint MaxDialHz = 1_300_000_000;

    /// <summary>
    /// ClampSpan snaps any request to one of these, so every span used downstream is 1500, 3000 or
    /// 6000 Hz.
    /// </summary>
    public static readonly int[] SpanTable = { 1500, 3000, 6000 };

    public static bool DialOk(ulong hz) => hz is >= MinDialHz and <= MaxDialHz;

    /// <summary>
    /// Ties keep the earlier, narrower entry: 2250 Hz is 750 from both 1500 and 3000 and snaps to
    /// 1500.
    /// </summary>
    public static int ClampSpan(int spanHz)
    {
        // Snap to the nearest table entry.
        int best = DefaultSpanHz, bestErr = int.MaxValue;
        foreach (int t in SpanTable)
        {
            int e = Math.Abs(t - spanHz);
            if (e < bestErr) { bestErr = e; best = t; }
        }

        return best;
    }

    /// <summary>
    /// Per-thread FFT scratch, so concurrent builders on different threads never share buffers.
    /// </summary>
    [ThreadStatic] static double[]? ReBuf;
    [ThreadStatic] static double[]? ImBuf;

    public static bool TryMap(string mode, uint dialHz, int spanHz,
                              int pitchHz,
                              out AfSideband side, out uint lowHz, out uint highHz,
                              out uint centerHz)
    {
        side = SideOf(mode);
        lowHz = highHz = centerHz = 0;
        if (side == AfSideband.None || !DialOk(dialHz)) return false;
        spanHz = ClampSpan(spanHz);
        // Pitch is forced into 300..1200 Hz here and in HzAtAudio, so both agree on the CW offset.
        int pitch = Math.Clamp(pitchHz, 300, 1200);
        switch (side)
        {
            case AfSideband.Usb:
                lowHz = dialHz;
                highHz = dialHz + (uint)spanHz;
                centerHz = dialHz + (uint)(spanHz / 2);
                return true;
            case AfSideband.Lsb:
                // Edges floor at zero instead of wrapping the unsigned subtraction.
                lowHz = dialHz > (uint)spanHz ? dialHz - (uint)spanHz : 0u;
                highHz = dialHz;
                centerHz = dialHz > (uint)(spanHz / 2) ? dialHz - (uint)(spanHz / 2) : 0u;
                return true;
            case AfSideband.CwUsb:
                // CW windows put the dial pitch Hz from one edge: USB at 14 MHz, 3000 span, 700
                // pitch gives 13,999,300..14,002,300.
                lowHz = dialHz > (uint)pitch ? dialHz - (uint)pitch : 0u;
                highHz = dialHz + (uint)Math.Max(1, spanHz - pitch);
                centerHz = dialHz;
                return true;
            case AfSideband.CwLsb:
                lowHz = dialHz > (uint)Math.Max(1, spanHz - pitch) ? dialHz - (uint)(spanHz - pitch) : 0u;
                highHz = dialHz + (uint)pitch;
                centerHz = dialHz;
                return true;
        }

        return false;
    }

    public static uint HzAtAudio(AfSideband side, uint dialHz, int audioHz, int pitchHz)
    {
        // Audio-domain mapping matches TryMap's block edges. USB 0 Hz is the
        // dial; LSB 0 Hz is the dial. CW USB 0 Hz is dial-pitch, CW LSB is
        // dial+pitch.
        int a = Math.Max(0, audioHz);
        int pitch = Math.Clamp(pitchHz, 300, 1200);
        return side switch
        {
            AfSideband.Usb => dialHz + (uint)a,
            AfSideband.Lsb => dialHz > (uint)a ? dialHz - (uint)a : 0u,
            AfSideband.CwUsb => (int)dialHz + a - pitch > 0 ? (uint)(dialHz + a - pitch) : 0u,
            AfSideband.CwLsb => (int)dialHz - a + pitch > 0 ? (uint)(dialHz - a + pitch) : 0u,
            _                => 0u,
        };
    }

    /// <summary>
    /// Copies the tail of a rolling PCM ring (12 kHz mono) and FFTs it.
    /// The last 4096 samples are ~0.34 s back — fresh enough for the tap.
    /// </summary>
    public static bool TryBuild(ReadOnlySpan<short> pcm, uint dialHz, string mode,
                                int spanHz, int pitchHz, int generation, AfScopeFloor floor,
                                out RfScopeFrame? frame)
    {
        frame = null;
        if (!TryMap(mode, dialHz, spanHz, pitchHz, out var side, out var low, out var high, out var center))
            return false;
        // Clamped again because TryMap clamped only its own copy of the span.
        spanHz = ClampSpan(spanHz);
        float[] mags = Magnitudes(pcm, spanHz);
        if (mags.Length == 0)
            return false;
        var pixels = new byte[850];
        // 850 display cells across the span: 3000 Hz gives about 3.53 Hz per cell.
        double binHz = spanHz / 850d;
        double lift = floor.Observe(mags); // the floor walks up and down as conditions change
        // Lower-sideband audio is spectrally inverted, so cells are read from the top of the
        // window down.
        bool flip = side is AfSideband.Lsb or AfSideband.CwLsb;
        for (int i = 0; i < pixels.Length; i++)
        {
            // USB reads low-to-high along the window. LSB and CW-REV read
            // high-to-low, so the left edge of the pixmap carries the top
            // frequency.
            double audioHz = flip
                ? spanHz - (i + 0.5) * binHz
                : (i + 0.5) * binHz;
            double db = SampleDb(mags, audioHz, spanHz) - lift;
            // 255 / 48 = 5.3125, so 48 dB above the floor reaches full scale and anything at or
            // below the floor is 0.
            double f = db * 5.3125; // 255 levels over 48 dB
            pixels[i] = (byte)Math.Clamp((int)Math.Round(f), 0, 255);
        }

        frame = new RfScopeFrame(generation, center, spanHz, RfScopeMode.Center, low, high,
                                 pixels, DateTime.UtcNow.Ticks);
        return true;
    }

    public static AfSideband SideOf(string mode)
    {
        // Null and blank modes fall through to USB below.
        string m = (mode ?? "").Trim().ToUpperInvariant();
        if (m.Length == 0)
            return AfSideband.Usb;
        // A fixed audio window is meaningless over FM/AM. Data variants of FM
        // stay off too (PKTFM).
        if (m is "AM" or "FM" or "WFM" or "PKTFM" or "C4FM")
            return AfSideband.None;
        // Checked before the CW prefix test, otherwise CWR would map to CwUsb.
        if (m is "CWR" or "CWL" || m.Contains("CWR", StringComparison.Ordinal))
            return AfSideband.CwLsb;
        if (m.StartsWith("CW", StringComparison.Ordinal))
            return AfSideband.CwUsb;
        if (m.Contains("LSB", StringComparison.Ordinal) || m.Contains("DIGL", StringComparison.Ordinal)
            || m is "RTTYR" or "PKTLSB" or "DATA-L")
            return AfSideband.Lsb;
        return AfSideband.Usb;
    }

    static float[] Magnitudes(ReadOnlySpan<short> pcm, int spanHz)
    {
        double[]? re = ReBuf;
        double[]? im = ImBuf;
        // Buffers are zeroed each call because the FFT works in place and short input leaves a
        // zero-padded tail.
        if (re is null || re.Length != FftSize || im is null || im.Length != FftSize)
        {
            ReBuf = re = new double[FftSize];
            ImBuf = im = new double[FftSize];
        }
        else
        {
            Array.Clear(re);
            Array.Clear(im);
        }

        int n = Math.Min(pcm.Length, FftSize);
        // Under 64 samples an empty array is returned, which TryBuild treats as no frame.
        if (n < 64)
            return Array.Empty<float>();
        // Only the newest FftSize samples are used.
        int start = pcm.Length - n;
        double inv = 1.0 / 32768.0;
        // Hann taper to keep the sidelobe floor down.
        int last = Math.Max(1, n - 1);
        for (int i = 0; i < n; i++)
        {
            double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / last);
            re[i] = pcm[start + i] * (w * inv);
        }

        Ft8Spectrum.Transform(re, im);
        double binHz = SampleRate / (double)FftSize;
        // Bins needed to cover the span plus two for interpolation: 3000 Hz at about 2.93 Hz per
        // bin is 1026 bins.
        int bins = Math.Max(8, (int)Math.Ceiling(spanHz / binHz) + 2);
        int maxBins = FftSize / 2;
        bins = Math.Min(bins, maxBins);
        var mags = new float[bins];
        // Bin 0 (DC) stays zero so offsets never show.
        for (int k = 1; k < bins; k++)
            mags[k] = (float)Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
        return mags;
    }

    static double SampleDb(float[] mag, double hz, int spanHz)
    {
        double binHz = SampleRate / (double)FftSize;
        // Continuous bin coordinate, interpolated between neighbouring bins.
        double x = hz / binHz;
        int i0 = (int)x;
        // Below the first real bin reads as -120 dB.
        if (i0 < 1) return -120;
        // Past the last bin holds the top value, so the edge cell never indexes out of range.
        if (i0 >= mag.Length - 1) return 20 * Math.Log10(mag[^1] + 1e-12);
        double frac = x - i0;
        float m = mag[i0] + (mag[i0 + 1] - mag[i0]) * (float)frac;
        return 20 * Math.Log10(m + 1e-12);
    }
}
