/*
 * Turns 48 kHz 16-bit PCM into the normalized magnitude spectrogram the model takes. Audio reaches
 * the model rate through one of two paths. AppendResampled is a stateless linear interpolator.
 * MixAndResample multiplies by a cosine, low-passes with a fixed FIR and resamples, carrying
 * oscillator phase, filter history and read position across blocks in a caller-owned MixState.
 * Spectrogram and ShiftedSpectrogram share TryStft for padded, windowed FFT magnitudes. They then
 * select bins, divide by an estimated noise level under a log1p curve in Normalize, and add a
 * leading batch axis in Pack.
 */
namespace Lorralor.Deep;

/// <summary>48 kHz PCM → resampled audio → STFT → model input.</summary>
public static class DeepSpec
{
    /// <summary>
    /// Continuity for one audio stream across MixAndResample calls; Reset makes the next block
    /// start as if the stream were new.
    /// </summary>
    public sealed class MixState
    {
        internal double Phase;
        /// <summary>
        /// The last 96 mixed samples (FirTaps minus one), so the first outputs of a block still see
        /// a full filter span reaching into the previous block.
        /// </summary>
        internal readonly float[] Hist = new float[96];
        internal float Prev;
        /// <summary>
        /// Read position in input samples relative to the start of the next block. It can be
        /// negative by less than one, meaning the first output interpolates from Prev.
        /// </summary>
        internal double Pos;
        public void Reset()
        {
            Phase = 0.0;
            Array.Clear(Hist);
            Prev = 0f;
            Pos = 0.0;
        }
    }

    public const int CaptureRate = 48000;
    private const int FirTaps = 97;
    private const float FirCutHz = 1300f;
    private static readonly float[] Fir = BuildFir();

    public static void AppendResampled(List<float> dest, ReadOnlySpan<short> pcm48, int targetRate)
    {
        if (pcm48.Length == 0 || targetRate <= 0)
            return;

        if (targetRate == CaptureRate)
        {
            foreach (short s in pcm48)
                dest.Add(s / 32768f);
            return;
        }

        int n = pcm48.Length;
        // Rounded output count; for example, 4800 input samples at 3200 Hz give 320.
        int outLen = (int)Math.Round(n * (double)targetRate / CaptureRate);
        if (outLen <= 0)
            return;

        for (int j = 0; j < outLen; j++)
        {
            // Each call restarts at source index 0, so no fractional position carries between
            // blocks; at 3200 Hz output j reads source sample 15·j exactly.
            double srcPos = j * (double)CaptureRate / targetRate;
            int i0 = (int)Math.Floor(srcPos);
            if (i0 >= n)
                i0 = n - 1;
            int i1 = i0 + 1 < n ? i0 + 1 : i0;
            float frac = (float)(srcPos - i0);
            float v0 = pcm48[i0] / 32768f;
            float v1 = pcm48[i1] / 32768f;
            dest.Add(v0 * (1.0f - frac) + v1 * frac);
        }
    }

    public static void MixAndResample(List<float> dest, ReadOnlySpan<short> pcm48, int targetRate, float mixHz, MixState? state = null)
    {
        if (pcm48.Length == 0 || targetRate <= 0)
            return;
        state ??= new MixState();

        var mixed = new float[pcm48.Length];
        double step = 2.0 * Math.PI * mixHz / CaptureRate;
        bool mix = Math.Abs(mixHz) >= 0.5f;
        for (int n = 0; n < pcm48.Length; n++)
        {
            double s = pcm48[n] / 32768.0;
            if (mix)
            {
                // Multiplying by cos moves a tone at f to both f − mixHz and f + mixHz; the
                // low-pass keeps whichever image lies below its cutoff.
                s *= Math.Cos(state.Phase);
                state.Phase += step;
            }
            mixed[n] = (float)s;
        }
        if (mix)
            state.Phase %= 2.0 * Math.PI;

        var filtered = new float[mixed.Length];
        float[] hist = state.Hist;
        for (int n = 0; n < mixed.Length; n++)
        {
            float acc = mixed[n] * Fir[0];
            for (int k = 1; k < FirTaps; k++)
            {
                int i = n - k;
                // For i from −1 to −96 this reads hist[95] down to hist[0], where hist[95] is the
                // newest sample of the previous block.
                float s = i >= 0 ? mixed[i] : hist[hist.Length + i];
                acc += Fir[k] * s;
            }
            filtered[n] = acc;
        }

        int keep = Math.Min(hist.Length, mixed.Length);
        // For a block shorter than the history, e.g. 40 samples, the oldest 40 entries are shifted
        // out and the block fills hist[56..95]. A longer block overwrites the history with its
        // last 96 samples.
        if (keep < hist.Length)
            Array.Copy(hist, keep, hist, 0, hist.Length - keep);
        Array.Copy(mixed, mixed.Length - keep, hist, hist.Length - keep, keep);

        double ratio = CaptureRate / (double)targetRate;
        double pos = state.Pos;
        while (true)
        {
            // pos is measured in samples of this filtered block, and each output blends floor(pos)
            // with the next sample. Positions in [−1, 0) blend Prev with filtered[0].
            int i = (int)Math.Floor(pos);
            float frac = (float)(pos - i);
            float v0, v1;
            if (i < 0)
            {
                v0 = state.Prev;
                if (i + 1 < 0 || filtered.Length == 0)
                    break;
                v1 = filtered[0];
            }
            else if (i + 1 < filtered.Length)
            {
                v0 = filtered[i];
                v1 = filtered[i + 1];
            }
            else
            {
                if (i >= filtered.Length)
                    break;
                state.Prev = filtered[i];
                break;
            }
            dest.Add(v0 * (1.0f - frac) + v1 * frac);
            pos += ratio;
        }

        // Example at ratio 15 with 100 filtered samples: outputs fall at 0, 15, …, 90, the loop
        // stops at 105, and Pos becomes 5 for the next block. A stop at 99.5 leaves Pos at −0.5.
        state.Pos = pos - filtered.Length;
        if (filtered.Length > 0)
            state.Prev = filtered[^1];
    }

    /// <summary>97-tap Hann-windowed low-pass at 1.3 kHz / 48 kHz, unity DC gain.</summary>
    private static float[] BuildFir()
    {
        var coef = new float[FirTaps];
        const int mid = (FirTaps - 1) / 2;
        float wc = FirCutHz / CaptureRate;
        float sum = 0f;
        for (int n = 0; n < FirTaps; n++)
        {
            int idx = n - mid;
            // Ideal low-pass impulse response with the cutoff as a fraction of 48 kHz (≈ 0.0271);
            // 2·wc is the limit of the other branch at idx 0.
            float sinc = idx == 0 ? 2f * wc : MathF.Sin(2f * MathF.PI * wc * idx) / (MathF.PI * idx);
            float win = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * n / (FirTaps - 1));
            coef[n] = sinc * win;
            sum += coef[n];
        }
        // Scaling the taps to sum to 1 gives unity gain at DC. The taps are symmetric, so the
        // filter delays the signal by 48 samples.
        if (sum > 0f)
            for (int n = 0; n < FirTaps; n++)
                coef[n] /= sum;
        return coef;
    }

    /// <summary>Unshifted STFT bins <paramref name="meta"/>.MinHz–MaxHz per frame; noise floor from all active frames.</summary>
    public static float[,,] Spectrogram(ReadOnlySpan<float> audio, DeepMeta meta)
    {
        if (!TryStft(audio, meta, out var raw, out _, out _, out int startBin, out int bins))
            return new float[1, 1, 0];

        var dest = new float[raw.GetLength(0), bins];
        int fullBins = raw.GetLength(1);
        for (int t = 0; t < raw.GetLength(0); t++)
        for (int j = 0; j < bins; j++)
        {
            int k = startBin + j;
            // Bin 0 and bins at or beyond fft/2 are never filled by TryStft, so they stay zero
            // here.
            dest[t, j] = k > 0 && k < fullBins ? raw[t, k] : 0f;
        }

        Normalize(dest, meta);
        return Pack(dest);
    }

    /// <summary>
    /// Copies the STFT bins within ±<paramref name="bandwidthHz"/>/2 of <paramref name="targetHz"/>
    /// into the middle of the model's band; all other bins stay zero.
    /// Noise floor is estimated from the copied bins only.
    /// </summary>
    public static float[,,] ShiftedSpectrogram(ReadOnlySpan<float> audio, DeepMeta meta, float targetHz, float bandwidthHz)
    {
        if (!TryStft(audio, meta, out var raw, out int frames, out float binHz, out int startBin, out int bins))
            return new float[1, 1, 0];

        int full = raw.GetLength(1);
        int endBin = startBin + bins;
        // Example with 12.5 Hz bins, MinHz 300 and MaxHz 1000: startBin is 24, bins 57 and anchor
        // 28. With targetHz 800, offset is the absolute bin 64; with bandwidthHz 200, span is 8.
        // Raw bins 56..72 therefore land at band indices 20..36.
        int anchor = (int)Math.Round((startBin + endBin - 1) / 2.0) - startBin;
        int offset = (int)Math.Round(targetHz / binHz);
        int span = Math.Max(0, (int)Math.Ceiling(bandwidthHz / 2f / binHz));

        // Noise is measured over the copied bins only, so the zeroed bins around them do not pull
        // the quantile down.
        int noiseLo = Math.Max(0, anchor - span);
        int noiseHi = Math.Min(bins, anchor + span + 1);

        var dest = new float[frames, bins];
        for (int t = 0; t < frames; t++)
        for (int k = -span; k <= span; k++)
        {
            int src = offset + k;
            int dst = anchor + k;
            if (src >= 0 && src < full && dst >= 0 && dst < bins)
                dest[t, dst] = raw[t, src];
        }

        Normalize(dest, meta, noiseLo, noiseHi);
        return Pack(dest);
    }

    private static bool TryStft(ReadOnlySpan<float> audio, DeepMeta meta,
        out float[,] full, out int frames, out float binHz, out int startBin, out int bins)
    {
        full = new float[0, 0];
        frames = 0;
        binHz = 0f;
        startBin = 0;
        bins = 0;

        int fft = meta.FftLength;
        int hop = meta.HopLength;
        int winLen = meta.WinLength > 0 ? meta.WinLength : fft;
        // Audio shorter than one FFT yields no frames, and both callers then return an empty [1,
        // 1, 0] array.
        if (audio.Length < fft)
            return false;

        int pad = fft / 2;
        float[] padded = ReflectPad(audio, pad);
        float[] window = PeriodicHann(fft, winLen);

        // Padding cancels the fft term, so frames = 1 + n/hop. For example, 12 s at 3200 Hz with
        // hop 48 is 38400 samples and 801 frames, with frame t centred on input sample t·hop.
        frames = 1 + (padded.Length - fft) / hop;
        binHz = (float)meta.SampleRate / fft;
        startBin = (int)Math.Ceiling(meta.MinHz / binHz);
        int endBin = (int)Math.Floor(meta.MaxHz / binHz) + 1;
        bins = endBin - startBin;
        if (meta.FreqBins > 0 && bins != meta.FreqBins)
            bins = meta.FreqBins;

        int half = fft / 2;
        // Only bins 1..fft/2−1 receive magnitudes (not power); column 0 stays zero and the Nyquist
        // bin has no column.
        full = new float[frames, half];
        var re = new float[fft];
        var im = new float[fft];
        for (int t = 0; t < frames; t++)
        {
            int off = t * hop;
            for (int n = 0; n < fft; n++)
            {
                re[n] = padded[off + n] * window[n];
                im[n] = 0f;
            }
            Fft(re, im);
            for (int k = 1; k < half; k++)
                full[t, k] = MathF.Sqrt(re[k] * re[k] + im[k] * im[k]);
        }
        return true;
    }

    private static float[,,] Pack(float[,] mag)
    {
        int frames = mag.GetLength(0);
        int bins = mag.GetLength(1);
        var result = new float[1, frames, bins];
        for (int t = 0; t < frames; t++)
        for (int j = 0; j < bins; j++)
            result[0, t, j] = mag[t, j];
        return result;
    }

    private static float[] ReflectPad(ReadOnlySpan<float> audio, int pad)
    {
        int n = audio.Length;
        var padded = new float[n + 2 * pad];
        for (int i = 0; i < pad; i++)
            padded[i] = audio[Math.Min(n - 1, pad - i)];
        audio.CopyTo(padded.AsSpan(pad));
        for (int i = 0; i < pad; i++)
            padded[pad + n + i] = audio[Math.Max(0, n - 2 - i)];
        return padded;
    }

    private static float[] PeriodicHann(int fft, int winLen)
    {
        var w = new float[fft];
        // A window shorter than fft is centred among zeros, so fft 256 and winLen 200 fill indices
        // 28..227. Dividing by winLen rather than winLen − 1 gives the periodic form.
        int off = (fft - winLen) / 2;
        for (int n = 0; n < winLen; n++)
            w[off + n] = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * n / winLen);
        if (winLen == fft)
        {
            for (int n = 0; n < fft; n++)
                w[n] = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * n / fft);
        }
        return w;
    }

    /// <summary>Noise floor from bins <paramref name="noiseLo"/>..<paramref name="noiseHi"/> across all frames; log1p after division.</summary>
    private static void Normalize(float[,] mag, DeepMeta meta, int noiseLo = 0, int noiseHi = int.MaxValue)
    {
        int frames = mag.GetLength(0);
        int bins = mag.GetLength(1);
        // An empty or inverted noise range falls back to the whole band.
        noiseLo = Math.Clamp(noiseLo, 0, bins);
        noiseHi = Math.Clamp(noiseHi, noiseLo, bins);
        if (noiseHi <= noiseLo)
        {
            noiseLo = 0;
            noiseHi = bins;
        }
        var activeVals = new List<float>(frames * Math.Max(1, noiseHi - noiseLo));
        if (meta.Normalization == "noise_q25_active_log1p")
        {
            var frameNoise = new float[frames];
            // A frame's level is a quantile over all of its bins, not just the noise range; for
            // example, 57 bins at 0.9 take sorted index 50.
            int qi = (int)Math.Floor(meta.NoiseQuantile * (bins - 1));
            qi = Math.Clamp(qi, 0, bins - 1);
            var sorted = new float[bins];
            for (int t = 0; t < frames; t++)
            {
                for (int j = 0; j < bins; j++)
                    sorted[j] = mag[t, j];
                Array.Sort(sorted);
                frameNoise[t] = sorted[qi];
            }

            var refSorted = (float[])frameNoise.Clone();
            Array.Sort(refSorted);
            int refIdx = Math.Clamp((int)Math.Floor(meta.SilentRefQuantile * (refSorted.Length - 1)), 0, refSorted.Length - 1);
            // Frames whose level is below SilentRel times a high quantile of all frame levels
            // count as silent and are left out of the statistics.
            float threshold = refSorted[refIdx] * meta.SilentRel;

            for (int t = 0; t < frames; t++)
            {
                if (frameNoise[t] < threshold)
                    continue;
                for (int j = noiseLo; j < noiseHi; j++)
                    activeVals.Add(mag[t, j]);
            }
        }
        // Other normalization modes, or a pass that judged every frame silent, use every frame.
        if (activeVals.Count == 0)
        {
            for (int t = 0; t < frames; t++)
            for (int j = noiseLo; j < noiseHi; j++)
                activeVals.Add(mag[t, j]);
        }

        activeVals.Sort();
        float currentMax = activeVals.Count > 0 ? activeVals[^1] : 0f;
        float noiseQ = Math.Clamp(meta.NoiseQuantile, 0f, 1f);
        int noiseIdx = activeVals.Count > 0
            ? (int)Math.Floor(noiseQ * (activeVals.Count - 1))
            : 0;
        float currentNoise = activeVals.Count > 0 ? activeVals[noiseIdx] : 0f;

        float rayleigh = meta.Rayleigh;
        if (rayleigh <= 0f)
            rayleigh = MathF.Sqrt(-2f * MathF.Log(Math.Max(1e-6f, 1f - noiseQ)));

        // Example: a quantile of 2.146 with factor 2.146 gives a noise scale of 1.0. A peak of 50
        // gives a floor of 0.05, so denom is 1.0 and a magnitude of 1 maps to ln 2 ≈ 0.693.
        float noiseFloor = currentNoise / rayleigh;
        float noiseMax = Math.Max(currentMax * meta.NoiseMinRel, meta.NoiseMin);
        float denom = Math.Max(noiseFloor, noiseMax);
        for (int t = 0; t < frames; t++)
        for (int j = 0; j < bins; j++)
            mag[t, j] = MathF.Log(1f + mag[t, j] / denom);
    }

    public static void Fft(float[] re, float[] im)
    {
        // In-place iterative radix-2 transform with the forward sign and no scaling, so the length
        // must be a power of two. This first loop applies the bit-reversal permutation.
        int n = re.Length;
        int j = 0;
        for (int i = 1; i < n; i++)
        {
            int bit = n >> 1;
            for (; j >= bit; bit >>= 1)
                j -= bit;
            j += bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            // Twiddle factors advance by complex multiplication in double precision instead of
            // calling cos and sin for each butterfly.
            double ang = -2.0 * Math.PI / len;
            double wlenRe = Math.Cos(ang);
            double wlenIm = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wRe = 1.0;
                double wIm = 0.0;
                int half = len >> 1;
                for (int k = 0; k < half; k++)
                {
                    float uRe = re[i + k];
                    float uIm = im[i + k];
                    double vRe = re[i + k + half] * wRe - im[i + k + half] * wIm;
                    double vIm = re[i + k + half] * wIm + im[i + k + half] * wRe;
                    re[i + k] = (float)(uRe + vRe);
                    im[i + k] = (float)(uIm + vIm);
                    re[i + k + half] = (float)(uRe - vRe);
                    im[i + k + half] = (float)(uIm - vIm);
                    double nextRe = wRe * wlenRe - wIm * wlenIm;
                    wIm = wRe * wlenIm + wIm * wlenRe;
                    wRe = nextRe;
                }
            }
        }
    }
}
