using System;
using System.Linq;

namespace HamCommandCenter.Core.Radio.Sdr;

/// <summary>The in-process SDR receiver: RX888 IQ in, audio out at 48 kHz.
/// Two FIR decimations take 1.536 MHz down to 48 kHz (1/32), then the channel filter and demodulator run at 48 kHz.
/// <para>Retuning inside the capture moves only the mixer: the difference between the dial and the LO is rotated out of
/// the IQ stream before decimation.</para></summary>
public sealed class SdrDsp
{
    public const int InputRate = 1_536_000;                      // 1,536,000 IQ pairs / s from the RX888
    public const int AudioRate = 48_000;                         // audio output rate
    public const int Stage1Decim = 8;                            // 1.536 MHz -> 192 kHz
    public const int Stage2Decim = 4;                            // 192 kHz   ->  48 kHz
    public const int DefaultCwPitch = 700;
    public const int RttyMarkHz = 2125;                          // audio calibration point for the RTTY mark
    public const double S9OffsetDb = 40;                         // dBFS -> S-meter offset

    // IQ is unsigned 8-bit, so every one of the 256 codes maps to a fixed value; a lookup replaces the arithmetic per byte
    private static readonly float[] U8 = Enumerable.Range(0, 256).Select(b => (float)((b - 127.4) / 128.0)).ToArray();

    private readonly object _gate = new();
    private readonly DecimatingFir _stage1;
    private readonly DecimatingFir _stage2;
    // the WFM front end, run only in WFM: 1.536 MHz -> 384 kHz with a wide channel filter for the broadcast deviation,
    // then 384 kHz -> 48 kHz for the audio
    public const int WfmDecim = 4;
    public const int WfmRate = 384_000;
    private readonly DecimatingFir _wfmStage;
    private readonly DecimatingFir _wfmAudio;
    private float _wLastI, _wLastR = 1f;                         // discriminator state on the 384 kHz samples
    private double _deemph;
    public const double DeemphasisSeconds = 75e-6;
    public const int WfmWidth = 180_000;
    private ComplexFir _channel;

    // dial = the displayed carrier frequency; lo = the frequency the capture is centred on. The mixer rotates dial - lo
    // out of the IQ stream.
    private long _loHz, _dialHz;
    private string _mode = "USB";
    private int _passband = 2400;
    private int _builtFor = -1;                                  // passband the channel filter was built for
    private string _builtMode = "";                              // mode the channel filter was built for
    private int _cwPitch = DefaultCwPitch;
    private double _squelch;
    private double _volume = 1;

    private double _mixPhase, _bfoPhase;
    private float _lastI, _lastR = 1f;
    private double _dc, _agcPeak, _agcGain = 1;
    private int _agcHold;
    private double _powerAcc;
    private int _powerN;
    private double _passDbfs = -120;                             // last passband power, for the S-meter

    public long LoHz { get { lock (_gate) return _loHz; } set { lock (_gate) _loHz = value; } }
    public long DialHz { get { lock (_gate) return _dialHz; } set { lock (_gate) _dialHz = value; } }
    public string Mode { get { lock (_gate) return _mode; } set { lock (_gate) _mode = Normalize(value); } }

    /// <summary>The channel width for the current mode: the explicit width, or the mode's default when none is set.</summary>
    public int PassbandHz { get { lock (_gate) return _passband > 0 ? _passband : DefaultWidth(_mode); } set { lock (_gate) _passband = Math.Max(0, value); } }

    /// <summary>BFO pitch for CW and CWR, clamped to 300..1200 Hz.</summary>
    public int CwPitchHz { get { lock (_gate) return _cwPitch; } set { lock (_gate) _cwPitch = Math.Clamp(value, 300, 1200); } }

    public double Squelch { get { lock (_gate) return _squelch; } set { lock (_gate) _squelch = Math.Clamp(value, 0, 1); } }
    public double Volume { get { lock (_gate) return _volume; } set { lock (_gate) _volume = Math.Clamp(value, 0, 1); } }

    /// <summary>Strength of the last passband, in dBFS.</summary>
    public double PassbandDbfs { get { lock (_gate) return _passDbfs; } }
    /// <summary>S-meter level: dBFS shifted by <see cref="S9OffsetDb"/>.</summary>
    public double StrengthDb => PassbandDbfs + S9OffsetDb;

    public SdrDsp()
    {
        _stage1 = new DecimatingFir(SdrFilters.LowPass(63, 80_000, InputRate), Stage1Decim);
        _stage2 = new DecimatingFir(SdrFilters.LowPass(95, 17_000, InputRate / Stage1Decim), Stage2Decim);
        _channel = BuildChannel("USB", 2400);
        _wfmStage = new DecimatingFir(SdrFilters.LowPass(47, 110_000, InputRate), WfmDecim);
        _wfmAudio = new DecimatingFir(SdrFilters.LowPass(127, 15_000, WfmRate), WfmRate / AudioRate);
    }

    public static string Normalize(string? mode)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        return m switch
        {
            "" => "USB",
            "USB-D" or "DIGU" or "DATA" or "DATA-U" => "PKTUSB",
            "LSB-D" or "DIGL" or "DATA-L" => "PKTLSB",
            "CW-R" => "CWR",             // WFM is its own mode, not an FM alias
            "NFM" or "FMN" => "FM",
            _ => m,
        };
    }

    /// <summary>Per-mode filter default, overridden by an explicit PassbandHz. CW/CWR are narrow (half this width each
    /// side of the centre), WFM is the broadcast channel.</summary>
    public static int DefaultWidth(string? mode) => Normalize(mode) switch
    {
        "CW" or "CWR" => 500,
        "RTTY" or "RTTYR" => 500,
        "AM" => 6000,
        "FM" => 12000,
        "WFM" => WfmWidth,                 // ±90 kHz of deviation
        _ => 2400,
    };

    /// <summary>Channel filter edges, relative to the tuned frequency.</summary>
    public static (double low, double high) Channel(string? mode, int width)
    {
        string m = Normalize(mode);
        int w = width > 0 ? width : DefaultWidth(m);
        return m switch
        {
            "LSB" or "PKTLSB" => (-w, -100),
            "WFM" => (-90_000, 90_000),
            "CWR" or "CW" => (-w / 2.0, w / 2.0),
            "AM" or "FM" => (-w / 2.0, w / 2.0),
            "RTTY" or "RTTYR" => (-w / 2.0, w / 2.0),
            _ => (100, w),
        };
    }

    /// <summary>The 48 kHz channel filter: a low-pass of half the channel width, rotated to the channel's centre.</summary>
    private static ComplexFir BuildChannel(string? mode, int width)
    {
        (double lo, double hi) = Channel(mode, width);
        // Example: USB 2400 gives edges 100..2400, so cutoff 1150 Hz and centre 1250 Hz.
        double cutoff = (hi - lo) / 2, center = (hi + lo) / 2;
        return new ComplexFir(SdrFilters.LowPass(513, cutoff, AudioRate), center, AudioRate);
    }

    /// <summary>Upper bound of the 48 kHz audio samples one IQ chunk yields: the IQ pair count divided by the overall
    /// decimation of 32, with two samples of head room.</summary>
    public static int AudioFor(int iqBytes) => iqBytes / 2 / (Stage1Decim * Stage2Decim) + 2;

    /// <summary>Consume an IQ chunk, append 48 kHz mono int16 audio. Tuning and mode are read once per chunk.</summary>
    /// <returns>Number of audio samples written.</returns>
    public int Process(ReadOnlySpan<byte> iq, Span<short> audio)
    {
        string mode; int width; long lo, dial; int pitch; double sq, vol;
        lock (_gate)
        {
            mode = _mode;
            width = _passband > 0 ? _passband : DefaultWidth(_mode);
            lo = _loHz; dial = _dialHz; pitch = _cwPitch; sq = _squelch; vol = _volume;
        }

        bool wfm = mode == "WFM";                    // FM broadcast is its own 384 kHz path, not the 48 kHz voice channel
        // The 48 kHz filter is rebuilt only when width or mode changed since the last chunk; WFM
        // never touches it, so switching out of WFM rebuilds only if the cached pair differs.
        if (!wfm && (width != _builtFor || mode != _builtMode))
        {
            _channel = BuildChannel(mode, width);   // swap the 48 kHz channel filter at cadence
            _builtFor = width; _builtMode = mode;
        }

        long tuningOffset = dial - lo;
        // Negative rate rotates the dial-minus-LO offset down to zero; e.g. dial 14,074,000 with
        // LO 14,000,000 is a 74 kHz offset, about -0.303 rad per input sample.
        double corrRadPerSample = -2 * Math.PI * tuningOffset / InputRate;
        bool cw = Normalize(mode) is "CW" or "CWR" or "RTTY" or "RTTYR";
        // CW uses +pitch; CWR and RTTY take the opposite sign and RTTYR the positive mark tone, so
        // the beat note lands on the other side of the carrier.
        int bfoHz = Normalize(mode) switch { "CWR" => -pitch, "RTTY" => -RttyMarkHz, "RTTYR" => RttyMarkHz, _ => pitch };   // CWR/RTTY: flip the zero-beat hole across the carrier
        double bfoRadPerSample = 2 * Math.PI * bfoHz / AudioRate;
        bool am = mode == "AM", fm = mode == "FM";
        // Per-sample one-pole coefficient exp(-1/(384000*75e-6)) = exp(-1/28.8), about 0.966.
        double decay = Math.Exp(-1.0 / (WfmRate * DeemphasisSeconds));   // 75 us de-emphasis at 384 kHz
        int n = 0;
        // The oscillator is kept as a cos/sin pair and advanced by complex multiplication, so only
        // one Cos and Sin are evaluated per chunk rather than per sample; the names sinP/sinC hold
        // cosine and sine respectively.
        double sinP = Math.Cos(_mixPhase), sinC = Math.Sin(_mixPhase);
        double cosC = Math.Cos(corrRadPerSample), sinCx = Math.Sin(corrRadPerSample);

        for (int i = 0; i + 1 < iq.Length; i += 2)
        {
            // rotate the dial-minus-LO offset down to baseband
            float i0 = U8[iq[i]], q0 = U8[iq[i + 1]];
            float mI = (float)(i0 * sinP - q0 * sinC);
            float mQ = (float)(i0 * sinC + q0 * sinP);
            // The rotation must use the old cosine for both products, so the new cosine is staged
            // in rot before the sine is overwritten.
            double rot = sinP * cosC - sinC * sinCx;
            sinC = sinP * sinCx + sinC * cosC; sinP = rot;

            if (wfm)
            {
                if (!_wfmStage.Push(mI, mQ, out float wI, out float wQ)) continue;
                _powerAcc += wI * wI + wQ * wQ;
                _powerN++;
                // polar discriminator straight off the 384 kHz IQ: arg(x * conj(prev)) is the instantaneous frequency
                float re = wI * _wLastR + wQ * _wLastI;
                float im = wQ * _wLastR - wI * _wLastI;
                _wLastR = wI; _wLastI = wQ;
                // Dividing by pi and doubling maps a phase step of ±pi/2 to ±1; larger steps
                // exceed that range and are later clamped.
                double wPhase = Math.Atan2(im, re) / Math.PI * 2;
                _deemph = wPhase + (_deemph - wPhase) * decay;

                // 384 kHz -> 48 kHz
                if (!_wfmAudio.Push((float)_deemph, 0f, out float pcm, out _)) continue;
                // Samples past the end of the output span are discarded while the filters still
                // advance, so filter state never stalls on a short buffer.
                if (n < audio.Length)
                    audio[n++] = (short)Math.Clamp(Math.Round(Math.Clamp(pcm * 1.2, -1, 1) * vol * 32767), short.MinValue, short.MaxValue);
                continue;
            }
            // 1.536 MHz -> 192 kHz -> 48 kHz: both decimations run every sample so state stays phase-locked
            if (!_stage1.Push(mI, mQ, out float aI, out float aQ)) continue;
            if (!_stage2.Push(aI, aQ, out float bI, out float bQ)) continue;

            _channel.Push(bI, bQ, out float cI, out float cQ);

            _powerAcc += cI * cI + cQ * cQ;
            _powerN++;

            double fm48;
            if (fm)
            {
                // polar discriminator
                float re = cI * _lastR + cQ * _lastI, im = cQ * _lastR - cI * _lastI;
                _lastR = cI; _lastI = cQ;
                fm48 = Math.Atan2(im, re) / Math.PI;
            }
            else if (am)
            {
                double env = Math.Sqrt(cI * cI + cQ * cQ);
                // Slow DC tracker, time constant about 2000 samples (about 42 ms at 48 kHz),
                // removes the carrier level from the envelope.
                _dc += (env - _dc) * 0.0005;
                fm48 = env - _dc;
            }
            else if (cw)
            {
                fm48 = cI * Math.Cos(_bfoPhase) - cQ * Math.Sin(_bfoPhase);
                _bfoPhase += bfoRadPerSample;
                // Wrapping keeps the phase in -pi..pi so precision does not decay over long runs.
                if (_bfoPhase > Math.PI) _bfoPhase -= 2 * Math.PI; else if (_bfoPhase < -Math.PI) _bfoPhase += 2 * Math.PI;
            }
            else
            {
                fm48 = cI;
            }

            // The check sits after power accumulation so the S-meter counts every channel sample
            // even when the output is full.
            if (n >= audio.Length) continue;
            double s = Agc(fm48, fm);
            double scaled = Math.Round(s * vol * 32767);
            audio[n++] = (short)Math.Clamp(scaled, short.MinValue, short.MaxValue);
        }

        // Repeated float multiplication lets the pair's magnitude drift from 1; dividing by it
        // before Atan2 restores a unit phasor for the next chunk.
        double mixMag = Math.Sqrt(sinP * sinP + sinC * sinC);
        _mixPhase = Math.Atan2(sinC / mixMag, sinP / mixMag);

        if (_powerN > 0)
        {
            // Mean power is floored at 1e-14 so silence reads -140 dBFS instead of negative
            // infinity.
            double dbfs = 10 * Math.Log10(Math.Max(1e-14, _powerAcc / _powerN));
            lock (_gate) _passDbfs = dbfs;
            _powerAcc = 0; _powerN = 0;
        }

        // squelch 0..1 moves the threshold from -100 to -20 dBFS; zero out the frame's audio rather than drop it
        if (sq > 0 && PassbandDbfs < -100 + sq * 80) audio.Slice(0, n).Clear();

        return n;
    }

    private double Agc(double s, bool fm)
    {
        if (fm) return Math.Clamp(s * 0.8, -1, 1);     // phase -> audio, already bounded
        double mag = Math.Abs(s);
        // Every new peak restarts a 14,400-sample hold (300 ms at 48 kHz) before release begins.
        if (mag > _agcPeak) { _agcPeak = mag; _agcHold = AudioRate * 3 / 10; }   // 300 ms attack hold
        else if (_agcHold > 0) _agcHold--;
        else _agcPeak *= 0.99995;                       // slow release
        // Gain targets a peak of 0.5, capped at 10,000 (80 dB) so near-silence does not blow up
        // noise.
        double want = _agcPeak > 1e-7 ? 0.5 / _agcPeak : 10_000.0;
        want = Math.Min(want, 10_000.0);
        // Gain drops instantly when the target falls and rises slowly when it grows, so loud
        // onsets never clip through the AGC.
        _agcGain = want < _agcGain ? want : _agcGain + (want - _agcGain) * 0.0002;
        return Math.Clamp(s * _agcGain, -1, 1);
    }
}

/// <summary>Windowed-sinc FIR design for the wideband front end.</summary>
public static class SdrFilters
{
    /// <summary>Blackman-windowed low-pass FIR, unity gain at DC. <paramref name="taps"/> must be odd for a linear-phase kernel.</summary>
    public static float[] LowPass(int taps, double cutoffHz, double rate)
    {
        if (taps < 3) taps = 3;
        // Even counts are bumped to the next odd so the kernel has a centre tap.
        if (taps % 2 == 0) taps++;
        var h = new float[taps];
        double fc = cutoffHz / rate, mid = (taps - 1) / 2.0, sum = 0;
        for (int n = 0; n < taps; n++)
        {
            double k = n - mid;
            double sinc = Math.Abs(k) < 1e-9 ? 2 * fc : Math.Sin(2 * Math.PI * fc * k) / (Math.PI * k);
            double win = 0.42 - 0.5 * Math.Cos(2 * Math.PI * n / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * n / (taps - 1));
            h[n] = (float)(sinc * win);
            sum += h[n];
        }
        // Normalising by the tap sum gives exactly unity DC gain whatever the window does.
        for (int n = 0; n < taps; n++) h[n] = (float)(h[n] / sum);
        return h;
    }
}

/// <summary>One real stage: FIR filter plus integer decimation, with the history doubled so the dot product is a
/// contiguous slice rather than a per-tap modular index.</summary>
public sealed class DecimatingFir
{
    private readonly float[] _h;
    private readonly int _decim;
    private readonly float[] _re, _im;
    private int _pos, _phase;

    public DecimatingFir(float[] taps, int decim)
    {
        // Taps are stored reversed so the oldest-first history slice multiplies directly as a
        // convolution.
        _h = taps.Reverse().ToArray();
        _decim = Math.Max(1, decim);
        _re = new float[_h.Length * 2];
        _im = new float[_h.Length * 2];
    }

    public int Decimation => _decim;

    /// <summary>Push one sample; when the phase accumulator wraps, writes the decimated sample into yr/yi and returns true.</summary>
    public bool Push(float xr, float xi, out float yr, out float yi)
    {
        int n = _h.Length;
        // Each sample is written twice, n apart, so the slice from _pos of length n is always
        // contiguous newest-last history.
        _re[_pos] = xr; _re[_pos + n] = xr;
        _im[_pos] = xi; _im[_pos + n] = xi;
        if (++_pos == n) _pos = 0;

        // Output is computed only on every decim-th input, saving the dot product for dropped
        // samples.
        if (++_phase < _decim) { yr = 0; yi = 0; return false; }
        _phase = 0;

        int start = _pos;
        yr = Dot(_re.AsSpan(start, n), _h);
        yi = Dot(_im.AsSpan(start, n), _h);
        return true;
    }

    public void Reset()
    {
        Array.Clear(_re); Array.Clear(_im);
        _pos = 0; _phase = 0;
    }

    internal static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        float sum = 0;
        int i = 0;
        if (System.Numerics.Vector.IsHardwareAccelerated && a.Length >= System.Numerics.Vector<float>.Count)
        {
            var acc = System.Numerics.Vector<float>.Zero;
            int w = System.Numerics.Vector<float>.Count;
            for (; i <= a.Length - w; i += w)
                acc += new System.Numerics.Vector<float>(a.Slice(i, w)) * new System.Numerics.Vector<float>(b.Slice(i, w));
            // Lane partial sums are summed by dotting with a vector of ones; the scalar loop then
            // finishes any remainder.
            sum = System.Numerics.Vector.Dot(acc, System.Numerics.Vector<float>.One);
        }
        for (; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }
}

/// <summary>Complex band-pass: a real low-pass rotated up to the offset of its passband from the mixer's centre.</summary>
public sealed class ComplexFir
{
    private readonly float[] _hr, _hi;
    private readonly float[] _re, _im;
    private int _pos;

    public ComplexFir(float[] lowPass, double centerHz, double rate)
    {
        int n = lowPass.Length;
        double mid = (n - 1) / 2.0;
        _hr = new float[n]; _hi = new float[n];
        for (int k = 0; k < n; k++)
        {
            // Tap phase is measured from the kernel centre so the rotated filter keeps linear
            // phase.
            double a = 2 * Math.PI * centerHz * (k - mid) / rate;
            _hr[n - 1 - k] = (float)(lowPass[k] * Math.Cos(a));
            _hi[n - 1 - k] = (float)(lowPass[k] * Math.Sin(a));
        }
        _re = new float[n * 2]; _im = new float[n * 2];
    }

    public int Length => _hr.Length;

    public void Push(float xr, float xi, out float yr, out float yi)
    {
        int n = _hr.Length;
        _re[_pos] = xr; _re[_pos + n] = xr;
        _im[_pos] = xi; _im[_pos + n] = xi;
        if (++_pos == n) _pos = 0;

        var re = _re.AsSpan(_pos, n);
        var im = _im.AsSpan(_pos, n);
        // Complex multiply of history by complex taps: real part is re*hr - im*hi, imaginary re*hi
        // + im*hr.
        yr = DecimatingFir.Dot(re, _hr) - DecimatingFir.Dot(im, _hi);
        yi = DecimatingFir.Dot(re, _hi) + DecimatingFir.Dot(im, _hr);
    }
}
