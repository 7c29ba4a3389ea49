using System;
using System.Collections.Generic;
using System.Globalization;
using System.Buffers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Radio.Sdr;

/// <summary>
/// The whole SDR front end, self-contained: an RTL-SDR tuned through the band's neighbourhood,
/// a demodulator for what the tuned channel holds, and a Hamlib-rigctld face so the rig panel and
/// every program that fits a real rig treat it as one: tune, mode, filter width, gain, PTT.
/// It receives only; transmit requests are refused.
/// </summary>
public sealed class SdrDoor : IScuDoor, IDisposable, IRfScopeSource
{
    private readonly object gate = new();

    private readonly SdrDsp dsp = new();
    private readonly SdrSpectrum spec = new SdrSpectrum(SdrDsp.InputRate);
    private readonly Queue<short> rx = new Queue<short>();
    private short[] audio = new short[SdrDsp.AudioFor(256 * 1024)];
    private short[] hear = new short[SdrDsp.AudioFor(256 * 1024)];

    /// <summary>Samples of RX a client may fall behind before the oldest is dropped.</summary>
    private const int RxQueueSamples = 96_000;

    private RtlSdrDevice? dev;
    private Ft8RxMonitor? hearTap;
    private int index;
    private int ppm;
    private long lo;
    private string status = "SDR";

    private long dial = 14_200_000;
    private int span = DefaultSpanHz;
    private double rf = 0.7;
    private int gainTenths = -1;
    private bool rtlAgc;
    private bool biasT;
    private double af = 0.5;
    private long nextTry;
    private int gen;
    private RfScopeFrame? latest;

    /// <summary>Widest offset of the dial from the LO that the held window may use.</summary>
    public const int UsableHz = 600_000;

    /// <summary>
    /// Smallest offset of the dial from the LO: closer than this the hardware DC spur sits in the channel.
    /// </summary>
    public const int DcGuardHz = 20_000;

    /// <summary>
    /// The capture's half-width, wider than <see cref="UsableHz"/>; together with the span it bounds
    /// how far the dial may sit from the LO (see <see cref="MaxOffsetHz"/>).
    /// </summary>
    public const int CaptureHalfHz = 672_000;

    /// <summary>Ceiling for a user-selectable scope span.</summary>
    public const int MaxSpanHz = 1_000_000;

    /// <summary>Default scope span; see <see cref="SpanHz"/>.</summary>
    public const int DefaultSpanHz = 1_000_000;

    public event Action<RfScopeFrame>? Frame;

    /// <summary>Consumer of the raw IQ, fed in parallel with the audio path from the same pump; may be unset.</summary>
    public RadioIq? Iq { get; set; }

    /// <summary>
    /// Noise floor of the channel under the dial, in signal-quality dB (about -54 on a quiet
    /// dipole), taken from the scope's own noise estimate. The S points are S9's 54 dB above this.
    /// </summary>
    public const double NoiseS0Db = -54.0;

    public string Status { get { lock (gate) return status; } }
    public bool Connected { get { lock (gate) return dev?.Running == true; } }
    public string Host => "usb";
    public int TcpPort => 0;
    public IRfScopeSource Scope => this;
    public RfScopeFrame Latest { get { lock (gate) return latest; } }

    public long DialHz { get { lock (gate) return dial; } }
    public long LoHz { get { lock (gate) return lo; } }

    /// <summary>How much bandwidth the tuner window is to hold.</summary>
    public int SpanHz
    {
        get { lock (gate) return span; }
        set
        {
            lock (gate)
            {
                span = Math.Clamp(value, 3_000, MaxSpanHz);
                // Narrowing or widening the span can push the held LO out of range, so the dial is
                // replanned against the new window.
                if (dial > 0) Place(dial);
            }
        }
    }

    /// <summary>Device index and crystal correction, used when the device is next opened.</summary>
    public void Configure(int index, int ppm) { lock (gate) { this.index = Math.Max(0, index); this.ppm = ppm; } }

    /// <summary>
    /// Power on and start streaming: opens the tuner, applies gain/AGC/bias-T, tunes to the
    /// remembered dial and starts the IQ pump. Retries at most every five seconds; idempotent once up.
    /// </summary>
    public bool EnsureConnected()
    {
        lock (gate)
        {
            if (dev?.Running == true) return true;
            // Holding the retry time under the lock means concurrent callers never open the device
            // twice within the same five-second window.
            if (Environment.TickCount64 < nextTry) return false;
            nextTry = Environment.TickCount64 + 5000;
            // A stopped device is released before reopening; a failure while disposing is ignored
            // so that the reopen still happens.
            try { dev?.Dispose(); } catch { }
            dev = null;
            var first = RtlSdrDevice.TryOpen(index, SdrDsp.InputRate, out var why);
            if (first == null) { status = "SDR: " + why; return false; }
            first.SetPpm(ppm);
            dev = first;
            ApplyGain();
            first.SetRtlAgc(rtlAgc);
            if (biasT) first.SetBiasTee(true);
            // Clearing the LO makes PlanLo ignore any previously held LO, so Place always sends a
            // centre frequency to the newly opened device.
            lo = 0;
            Place(dial); // always reprime so power-on is a deterministic tune, not an unknown carried-over LO
            status = "SDR " + Describe(first);
            first.Start(OnBlock, why2 => { lock (gate) status = "SDR: " + why2; });
            return true;
        }
    }

    /// <summary>
    /// Put remembered gain, RTL AGC and bias-T settings back; they take effect when the device is next opened.
    /// </summary>
    public void Restore(int gainTenths, bool rtlAgc, bool biasT)
    {
        lock (gate)
        {
            this.gainTenths = gainTenths;
            this.rtlAgc = rtlAgc;
            this.biasT = biasT;
        }
    }

    /// <summary>
    /// Set demod mode and filter width and, for a positive frequency, retune. One lock serialises it
    /// against the IQ pump.
    /// </summary>
    public void Resume(long hz, string mode, int width)
    {
        lock (gate)
        {
            dsp.Mode = HamlibNet.MapMode(mode);
            dsp.PassbandHz = width; // SdrDsp maps <= 0 to its per-mode default, so "0 = default" crosses unchanged
            if (hz > 0) Place(hz);
        }
    }

    /// <summary>
    /// Check a requested passband (Hz) against the range that suits the mode; returns it when it fits,
    /// else <c>0</c>, the per-mode default. WFM always gets its default.
    /// </summary>
    public static int ChannelWidth(string mode, int pb)
    {
        var name = SdrDsp.Normalize(mode);
        // WFM and non-positive requests always resolve to the per-mode default, which is 0.
        if (name == "WFM" || pb <= 0) return 0;
        var (lo, hi) = name switch
        {
            "FM" => (6000, 30000),
            "AM" => (1000, DcGuardHz),
            "CW" or "CWR" or "RTTY" or "RTTYR" => (50, 3000),
            _ => (200, 6000), // SSB
        };
        return pb >= lo && pb <= hi ? pb : 0;
    }

    /// <summary>
    /// Rough S-meter: the channel's SNR from the scope, added to the -54 dB noise floor.
    /// </summary>
    private double StrengthDb()
    {
        var (chLo, chHi) = SdrDsp.Channel(dsp.Mode, dsp.PassbandHz);
        var snr = spec.ChannelSnrDb(lo, dial + chLo, dial + chHi);
        // When the scope has no SNR estimate yet, the reading is the bare noise floor of -54 dB.
        return snr is { } s ? NoiseS0Db + s : NoiseS0Db;
    }

    /// <summary>What the rig panel shows: the tuner's vitals.</summary>
    public sealed record Panel(
        bool Open, string Device, string Tuner, int RateHz, long LoHz, double[] GainsDb,
        double GainDb, bool Auto, bool RtlAgc, bool BiasT, int Ppm, string Mode, int WidthHz);

    public Panel State()
    {
        lock (gate)
        {
            var d = dev;
            var gains = d?.Gains.Select(g => g / 10.0).ToArray() ?? Array.Empty<double>();
            return new Panel(d?.Running == true, d == null ? "" : d.Product.Length > 0 ? d.Product : d.Name,
                d?.TunerType.ToString() ?? "", SdrDsp.InputRate, lo, gains,
                gainTenths >= 0 ? gainTenths / 10.0 : -1, gainTenths < 0, rtlAgc, biasT, ppm, dsp.Mode, dsp.PassbandHz);
        }
    }

    /// <summary>Set receive gain in dB; returns the gain in tenths of a dB that was applied.</summary>
    public int SetGainDb(double db) { lock (gate) { gainTenths = (int)Math.Round(Math.Max(0, db) * 10); ApplyGain(); return gainTenths; } }

    /// <summary>Hand gain control to the tuner's AGC, or take the manual setting back.</summary>
    public void SetAutoGain(bool on)
    {
        lock (gate)
        {
            if (on) gainTenths = -1;
            else if (gainTenths < 0) gainTenths = GainForRf(rf);
            ApplyGain();
        }
    }

    /// <summary>The RTL2832's own digital AGC, beside the tuner's.</summary>
    public void SetRtlAgc(bool on)
    {
        lock (gate)
        {
            rtlAgc = on;
            dev?.SetRtlAgc(on);
        }
    }

    /// <summary>Feed the antenna port DC for an active/bias-T antenna.</summary>
    public bool SetBiasTee(bool on)
    {
        lock (gate) { biasT = on; return dev?.SetBiasTee(on) ?? true; }
    }

    /// <summary>Crystal correction in PPM, for old or hot crystals the dongle itself cannot know.</summary>
    public void SetPpm(int ppm) { lock (gate) { this.ppm = Math.Clamp(ppm, -200, 200); dev?.SetPpm(this.ppm); } }

    private void ApplyGain()
    {
        if (dev == null) return;
        if (gainTenths < 0) dev.SetAutoGain();
        else
        {
            // The device may round to the nearest step it supports, so the stored value becomes
            // the gain that was actually applied.
            gainTenths = dev.SetGainTenths(gainTenths);
            var steps = dev.Gains;
            if (steps.Count > 1)
            {
                var i = steps.ToList().IndexOf(gainTenths);
                // The RF level is updated only on an exact match with a gain step, so an off-step
                // value leaves the previous RF position unchanged.
                if (i >= 0) rf = (double)i / (steps.Count - 1); // keep the RF slider agreeing with the gain
            }
        }
    }

    private int GainForRf(double rf)
    {
        var steps = dev?.Gains;
        // With no device or no gain table, 300 tenths (30 dB) is used as a fallback manual gain.
        if (steps is null || steps.Count == 0) return 300;
        // RF 0..1 maps linearly onto the step table; with 29 steps, RF 0.5 selects index 14.
        return steps[(int)Math.Round(Math.Clamp(rf, 0, 1) * (steps.Count - 1))];
    }

    private static string Describe(RtlSdrDevice d)
    {
        var m = d.Product.Length > 0 ? d.Product : d.Name;
        return (m.Length > 0 ? m : "RTL-SDR") + " · " + d.TunerType + (d.Serial.Length > 0 ? " · " + d.Serial : "");
    }

    /// <summary>Put the dial on this frequency. Inside the held window this is free; outside it
    /// the window follows. The hardware is not touched at all when the held window still fits.</summary>
    private void Place(long hz)
    {
        dial = Math.Max(0, hz);
        dsp.DialHz = dial;
        var want = PlanLo(dial, lo, span);
        if (want != lo)
        {
            // The LO and the spectrum history are only updated when the device accepts the new
            // centre, or when no device is open. With no device the LO still moves, so the next
            // open starts from a planned window.
            if (dev?.SetCenter(want) ?? true) { lo = want; spec.Reset(); }
            // The demodulator's LO follows the held LO even when the retune failed, so the mix
            // uses the frequency the tuner really sits on.
            dsp.LoHz = lo;
        }
    }

    /// <summary>
    /// Widest offset of the dial from the LO for this span: the capture's half-width less half the
    /// span, kept between 60 kHz and <see cref="UsableHz"/>.
    /// </summary>
    public static int MaxOffsetHz(int span) => Math.Clamp(CaptureHalfHz - span / 2, 60_000, UsableHz);

    /// <summary>
    /// Where the capture's centre (LO) belongs for this dial: the held LO while it still serves,
    /// otherwise a new one. <paramref name="span"/> selects the held window's width.
    /// </summary>
    public static long PlanLo(long dial, long lo, int span = DefaultSpanHz)
    {
        // Worked example at the default 1,000,000 Hz span: 672,000 - 500,000 = 172,000 Hz of
        // usable offset, so the dial may sit between 20 kHz and 172 kHz from the LO.
        var maxHalfHz = MaxOffsetHz(span);
        var offset = Math.Abs(dial - lo);
        /* Keep the held LO while it is set, lies on the dial's side of 24 MHz and leaves the dial
         * between the DC guard and the window's edge. */
        var wanted =
            lo > 0 && dial >= 24_000_000 == lo >= 24_000_000 && offset <= maxHalfHz && offset >= DcGuardHz;
        if (wanted) return lo;
        /* Otherwise place the dial midway between the DC guard and the window's edge, LO below it. */
        var mid = (DcGuardHz + maxHalfHz) / 2;
        var guard = dial - mid;
        /* A dial at or above 24 MHz keeps its LO at or above 24 MHz too. */
        if (dial >= 24_000_000 && guard < 24_000_000) return dial + mid;
        /* A dial too low for an LO below it gets one above instead. */
        return guard <= 0 ? dial + mid : guard;
    }

    /// <summary>
    /// Fold one capture of IQ into the IQ consumer, the demodulated audio and the scope.
    /// Runs on the RTL-SDR USB thread.
    /// </summary>
    internal void OnBlock(ReadOnlySpan<byte> iq)
    {
        // The IQ consumer is read once, so a concurrent change cannot swap it mid-block. Its
        // exceptions are swallowed so the audio and scope paths still run.
        var spine = Iq;
        if (spine is not null)
        {
            long sLo, sDial, sOver;
            lock (gate) { sLo = lo; sDial = dial; sOver = dev?.Dropped ?? 0; }
            try { spine.FromSdr(iq, sLo, sDial, sOver); }
            catch { }
        }

        // The buffers grow to the largest block seen and never shrink; hear always keeps the same
        // length as audio.
        if (audio.Length < SdrDsp.AudioFor(iq.Length))
        {
            audio = new short[SdrDsp.AudioFor(iq.Length)];
            hear = new short[audio.Length];
        }
        // Process runs under the gate lock, so Resume and the tuning commands change mode
        // and dial only between blocks.
        int n;
        lock (gate) n = dsp.Process(iq, audio);
        if (n > 0)
        {
            double a;
            // The AF value is copied under the lock, so the loop uses one consistent value for the
            // whole block.
            lock (gate) a = af;
            /* AF is a gain on the decoded audio that is listened to */
            for (var i = 0; i < n; i++) hear[i] = (short)(audio[i] * a);
            var tap = Volatile.Read(ref hearTap);
            tap?.Write(hear.AsSpan(0, n), 48000);
            // The level meter and the RX queue get the audio before AF is applied, so decoders see
            // the same level whatever the listening volume.
            RadioRxLevel.Process(audio.AsSpan(0, n), 48000);
            lock (rx)
            {
                for (var i = 0; i < n; i++) rx.Enqueue(audio[i]);
                while (rx.Count > RxQueueSamples) rx.Dequeue();
            }
        }
        // Feed returns false until enough IQ has been gathered for a spectrum line, and no frame
        // is produced until then.
        if (!spec.Feed(iq)) return;
        long cLo, cDial;
        int cSpan;
        lock (gate) { cLo = lo; cDial = dial; cSpan = span; }
        var row = spec.Line(cLo, cDial, cSpan, 850);
        var half = cSpan / 2;
        // The frame is centred on the dial. Its low edge is clamped at 0 so a span wider than
        // twice the dial does not go negative.
        var frame = new RfScopeFrame(Interlocked.Increment(ref gen), (uint)cDial, cSpan,
            RfScopeMode.Center, (uint)Math.Max(0, cDial - half), (uint)(cDial + half),
            row, DateTime.UtcNow.Ticks);
        lock (gate) latest = frame;
        // A subscriber's exception is swallowed so it cannot stop the USB thread.
        try { Frame?.Invoke(frame); }
        catch { }
    }

    // ---- Hamlib face -------------------------------------------------------------------------
    // rigctld-style commands answered in-process, no network involved.

    public Task<List<string>> CommandAsync(string command, CancellationToken ct) => Task.FromResult(Answer(command));

    /// <summary>Tune directly. One lock serialises it against the demod on the RTL-SDR USB thread.</summary>
    public bool TryFastFreq(long hz) { lock (gate) Place(hz); return true; }

    /// <summary>Same fast path as <see cref="TryFastFreq"/>.</summary>
    public bool TryFastPtt(bool on) => !on; // receive only: only PTT off succeeds

    /// <summary>Answer one rigctld command with its reply lines.</summary>
    internal List<string> Answer(string command)
    {
        var cmd = (command ?? "").Trim();
        // A leading '+' asks for rigctld's extended reply format. It is stripped, and the command
        // is answered in the ordinary form.
        if (cmd.StartsWith('+')) cmd = cmd[1..];
        var argv = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (argv.Length == 0) return ["RPRT -11"];
        var inv = CultureInfo.InvariantCulture;
        // Every command runs under gate, so replies and settings stay consistent with the IQ pump.
        lock (gate) switch (argv[0])
        {
            case "f" or "i": return [$"Frequency: {dial.ToString(inv)}", "RPRT 0"];
            case "F" or "I":
                if (argv.Length > 1 && double.TryParse(argv[1], NumberStyles.Float, inv, out var freq))
                {
                    // A fractional frequency is rounded to the nearest hertz; a negative one is
                    // clamped to 0 by Place.
                    Place((long)Math.Round(freq));
                    return ["RPRT 0"];
                }
                break;
            case "m": return [$"Mode: {dsp.Mode}", $"Passband: {dsp.PassbandHz.ToString(inv)}", "RPRT 0"];
            case "\\set_mode" or "M":
                if (argv.Length > 1)
                {
                    dsp.Mode = HamlibNet.MapMode(argv[1]);
                    /* An optional passband from the client, checked against the mode's range. */
                    if (argv.Length > 2 && int.TryParse(argv[2], NumberStyles.Integer, inv, out var pb) && pb >= 0)
                        dsp.PassbandHz = ChannelWidth(dsp.Mode, pb);
                    return ["RPRT 0"];
                }
                break;
            case "t": return ["PTT: 0", "RPRT 0"];
            case "T":
                // Only PTT off is accepted; any request to transmit fails with -11.
                return argv.Length > 1 && argv[1] == "0" ? ["RPRT 0"] : ["RPRT -11"];
            case "v": return ["VFO: VFOA", "RPRT 0"];
            case "V": return ["RPRT 0"];
            case "\\get_split_vfo" or "z": return ["Split: 0", "RPRT 0"];
            case "Z": return argv.Length > 1 && argv[1] == "0" ? ["RPRT 0"] : ["RPRT -11"];
            case "\\get_powerstat": return ["Power Status: 1", "RPRT 0"];
            case "l":
                if (argv.Length > 1) switch (argv[1].ToUpperInvariant())
                    {
                        case "STRENGTH": return [StrengthDb().ToString("0.#", inv), "RPRT 0"];
                        case "RF": return [rf.ToString("0.###", inv), "RPRT 0"];
                        case "AF": return [af.ToString("0.###", inv), "RPRT 0"];
                        case "SQL": return [dsp.Squelch.ToString("0.###", inv), "RPRT 0"];
                        case "CWPITCH": return [dsp.CwPitchHz.ToString(inv), "RPRT 0"];
                        default: return ["RPRT -11"];
                    }
                break;
            case "L":
                if (argv.Length > 2 && double.TryParse(argv[2], NumberStyles.Float, inv, out var v))
                    switch (argv[1].ToUpperInvariant())
                    {
                        case "RF":
                            rf = Math.Clamp(v, 0, 1);
                            // Setting RF always switches to manual gain on the nearest table step.
                            gainTenths = GainForRf(rf);
                            ApplyGain();
                            return ["RPRT 0"];
                        case "AF":
                            af = Math.Clamp(v, 0, 1);
                            return ["RPRT 0"];
                        case "SQL":
                            dsp.Squelch = v;
                            return ["RPRT 0"];
                        case "CWPITCH":
                            dsp.CwPitchHz = (int)v;
                            return ["RPRT 0"];
                        default:
                            return ["RPRT -11"];
                    }
                break;
        }
        return ["RPRT -11"];
    }

    // ---- the radio's audio door -----------------------------------------------------------
    // Demodulated RX audio, queued for the station's audio paths.

    public int ReadRx(Span<short> dest, CancellationToken ct)
    {
        // Reading also powers the radio up, with EnsureConnected limiting retries. The wait is
        // capped at 80 ms, so a short count is normal when little audio is available.
        EnsureConnected();
        var got = 0;
        var deadline = Environment.TickCount64 + 80;
        while (got < dest.Length && !ct.IsCancellationRequested && Environment.TickCount64 < deadline)
        {
            lock (rx)
                while (got < dest.Length && rx.Count > 0) dest[got++] = rx.Dequeue();
            if (got == dest.Length) break;
            Thread.Sleep(5);
        }
        return got;
    }

    public void SetRxHearTap(Ft8RxMonitor? tap) => Volatile.Write(ref hearTap, tap);

    /// <summary>Receive only: TX audio is dropped.</summary>
    public void WriteTx(ReadOnlySpan<short> pcm12k) { }

    public void CancelTx() { }

    public void Dispose()
    {
        RtlSdrDevice? d;
        // The device is detached under the lock and disposed outside it, so OnBlock's status
        // callback can take the lock without deadlocking during shutdown.
        lock (gate) { d = dev; dev = null; status = "SDR closed"; }
        d?.Dispose();
        Iq?.Lost("sdr");
    }
}
