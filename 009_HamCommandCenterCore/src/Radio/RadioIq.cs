using HamCommandCenter.Core.Radio.Sdr;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Radio;

/// <summary>The selected rig's IQ after ANY front end made it. The spectrum consumers
/// get the same sample stream whichever front end filled it, and the header's source
/// says which. Each front end is decimated and centred on a 1 kHz grid
/// (<see cref="RadioIq.CenterFor"/>), so a channel rides a fixed pixel across a small retune.</summary>
public sealed class RadioIq : IIqFeed
{
    /// <summary>Below +/-48 kHz a retune is a redraw, not a recentre - so the stream is.</summary>
    public const int SdrRecentreHz = 48_000;
    /// <summary>
    /// A source not fed for 1 s reads as "none", with zero rate, centre and width.
    /// </summary>
    public const int StaleMs = 1_000;

    readonly Func<long> _nowMs;
    public RadioIq() : this(() => Environment.TickCount64) { }

    public RadioIq(Func<long> nowMs)
    {
        _nowMs = nowMs;
    }

    readonly object _gate = new();
    readonly List<Handle> _handles = new();
    Handle[] _sinks = Array.Empty<Handle>();
    /// <summary>
    /// A quarter of MinValue keeps now minus _fedMs from overflowing while still counting as stale.
    /// </summary>
    long _fedMs = long.MinValue / 4;
    string _source = "none";
    long _center;
    long _seq;
    long _faults;

    // The one-entry tap cache: decimate once for every consumer.
    // Runs on the feeding front end's thread.
    Tap? _tap;
    string _tapSource = "";
    long _tapLo, _tapCenter, _tapDropped = -1;
    bool _tapMirror;
    uint _netSeq;
    float[] _net = new float[1024];

    public bool Available { get { lock (_gate) return Fresh; } }
    public string Source { get { lock (_gate) return Fresh ? _source : "none"; } }
    public int SampleRate { get { lock (_gate) return Fresh ? RateOf(_source) : 0; } }
    public long CenterHz { get { lock (_gate) return Fresh ? _center : 0; } }
    public int UsableHz { get { lock (_gate) return Fresh ? UsableOf(_source) : 0; } }
    /// <summary>Demand, for the front ends' own checks - a read that sets nothing off.</summary>
    public bool Wanted => Volatile.Read(ref _sinks).Length > 0;

    /// <summary>Who is tuned in; empty means nothing is decimating.</summary>
    public IReadOnlyList<string> Owners { get { lock (_gate) return _handles.Select(h => h.Owner).ToArray(); } }
    public long Faults => Interlocked.Read(ref _faults);

    bool Fresh => _nowMs() - _fedMs < StaleMs && _source != "none";

    static int RateOf(string source) =>
        source == "if" ? 48_000 : 192_000;

    static int UsableOf(string source) =>
        source == "if" ? 16_000 : 64_000;

    public IDisposable Request(string owner, IIqSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var h = new Handle(this, string.IsNullOrWhiteSpace(owner) ? "?" : owner.Trim(), sink);
        lock (_gate)
        {
            _handles.Add(h);
            // Publish a fresh copy so front-end threads can iterate without taking the gate.
            Volatile.Write(ref _sinks, _handles.ToArray());
        }
        return h;
    }

    void Release(Handle h)
    {
        lock (_gate)
        {
            if (!_handles.Remove(h)) return;
            Volatile.Write(ref _sinks, _handles.ToArray());
        }
    }

    /// <summary>One SDR poll: LO-referenced u8 IQ.</summary>
    public void FromSdr(ReadOnlySpan<byte> u8, long loHz, long dialHz, long dropped = 0)
    {
        if (loHz <= 0 || dialHz <= 0) return;
        // With no consumers the source and centre are still recorded, so Available and CenterHz
        // stay true without decimating.
        if (!Wanted) { Stamp("sdr", CenterFor(dialHz, loHz, 0)); return; }
        // Only an SDR window already on air may hold the centre; an IF or net window restarts on
        // the grid.
        var keep = _tapSource == "sdr" ? _tapCenter : 0;
        var center = CenterFor(dialHz, loHz, keep);
        Run(u8, "sdr", loHz, center, center - loHz, false, dropped);
    }

    /// <summary>One IF frame: LO-referenced u8 IQ around the IF, published at the given
    /// RF centre through the narrow decimator.</summary>
    public void FromIf(ReadOnlySpan<byte> u8, long loHz, long ifHz, bool mirrored, long rfCenterHz, long dropped = 0)
    {
        if (loHz <= 0 || ifHz <= 0 || rfCenterHz <= 0) return;
        if (!Wanted) { Stamp("if", rfCenterHz); return; }
        Run(u8, "if", loHz, rfCenterHz, ifHz - loHz, mirrored, dropped);
    }

    /// <summary>Already decimated 48 kHz I/Q, Int16 pairs normalised to -1..1 and handed
    /// straight to the sinks, bypassing our own <see cref="Run"/> decimator - only the
    /// mirror toggle is applied here.</summary>
    public void FromIfDecimated(ReadOnlySpan<short> iq, uint seq, DateTimeOffset utc, bool gap, bool mirrored, long rfCenterHz)
    {
        if (rfCenterHz <= 0) return;
        if (!Wanted || iq.Length < 2) { Stamp("if", rfCenterHz); return; }
        // A sequence jump, an explicit gap or any change of centre, mirror or source flags the
        // block as a resync for the sinks.
        var resync = gap || _tapSource != NetTapSource || _tapCenter != rfCenterHz ||
            _tapMirror != mirrored || seq != unchecked(_netSeq + 1);
        _tapSource = NetTapSource;
        _tapCenter = rfCenterHz;
        _tapMirror = mirrored;
        _netSeq = seq;
        // Dropping the decimator forces a fresh Tap when Run next feeds, since its filter state no
        // longer matches the stream.
        _tap = null;
        Stamp("if", rfCenterHz);
        const float inv = 1f / 32768f;
        // An odd trailing short is dropped so only whole I/Q pairs go out.
        var n = iq.Length & ~1;
        if (_net.Length < n) _net = new float[n];
        for (var i = 0; i < n; i += 2)
        {
            _net[i] = iq[i] * inv;
            // Negating Q mirrors the spectrum about the centre.
            _net[i + 1] = mirrored ? -iq[i + 1] * inv : iq[i + 1] * inv;
        }
        var header = new IqHeader(Interlocked.Increment(ref _seq), rfCenterHz,
            48_000, 16_000, utc, resync, "if");
        var view = _net.AsSpan(0, n);
        foreach (var handle in Volatile.Read(ref _sinks))
        {
            try { handle.Sink.OnIq(in header, view); }
            catch { Interlocked.Increment(ref _faults); }
        }
    }

    /// <summary>The fed stream stopped. Only when it was the live one - a stale front end
    /// must not blank a stream the other one is feeding.</summary>
    public void Lost(string source)
    {
        lock (_gate)
            if (_source == source) _fedMs = long.MinValue / 4;
        // A lost IF also ends the net path's cache, because both report as "if".
        if (_tapSource == source || (source == "if" && _tapSource == NetTapSource))
            _tapSource = "";
    }

    /// <summary>The 1 kHz grid, unless the dial is within the keep zone of the window
    /// already on air - then the window holds, so a fine control turn redraws. The result
    /// is clamped to 576 kHz either side of the LO.</summary>
    public static long CenterFor(long dialHz, long loHz, long keep)
    {
        // Example: keep 14_074_000 and dial 14_100_000 are 26 kHz apart, so the window holds; at
        // 14_130_000 it recentres to the grid.
        long center = keep > 0 && Math.Abs(dialHz - keep) <= SdrRecentreHz
            ? keep
            : (long)Math.Round(dialHz / 1000.0, MidpointRounding.AwayFromZero) * 1000;
        int span = 576_000;
        // 576 kHz is three eighths of the 1.536 MHz raw rate, keeping the centre well inside the
        // captured band.
        return Math.Clamp(center, loHz - span, loHz + span);
    }

    /// <summary>Records the fed source and centre.</summary>
    void Stamp(string source, long center)
    {
        lock (_gate) { _source = source; _center = center; _fedMs = _nowMs(); }
    }

    void Run(ReadOnlySpan<byte> u8, string source, long lo, long center, double offsetHz, bool mirror, long dropped)
    {
        // A dropped count that changes since the last block means samples were lost, so filter
        // history no longer lines up.
        var resync = _tap == null || _tapSource != source || _tapLo != lo || _tapCenter != center ||
            _tapMirror != mirror || _tapDropped >= 0 && dropped != _tapDropped;
        // A new source needs a new Tap because only IF adds the second decimating stage.
        if (_tap == null || _tapSource != source) _tap = new Tap(narrow: source == "if");
        else if (resync) _tap.Reset();
        _tapSource = source;
        _tapLo = lo;
        _tapCenter = center;
        _tapMirror = mirror;
        _tapDropped = dropped;
        Stamp(source, center);

        var n = _tap.Run(u8, offsetHz, mirror);
        if (n == 0) return;
        var rate = RateOf(source);
        // The block ends now and started the block's duration earlier; IqHeader.Samples gives the
        // pair count.
        var end = DateTimeOffset.UtcNow - TimeSpan.FromSeconds((double)IqHeader.Samples(n) / rate);
        var header = new IqHeader(Interlocked.Increment(ref _seq), center, rate, UsableOf(source), end, resync, source);
        var span = _tap.Output.AsSpan(0, n);
        foreach (var handle in Volatile.Read(ref _sinks))
        {
            // Every consumer sees every block: two tuned to the same decimated stream
            // keep the identical samples by construction.
            try { handle.Sink.OnIq(in header, span); }
            catch { Interlocked.Increment(ref _faults); }
        }
    }

    /// <summary>u8 sample to float, centred at 127.4.</summary>
    static readonly float[] U8 = Enumerable.Range(0, 256).Select(b => (float)((b - 127.4) / 128)).ToArray();

    const string NetTapSource = "if/net";

    sealed class Handle : IDisposable
    {
        readonly RadioIq _iq;
        int _done;
        public Handle(RadioIq owner, string name, IIqSink sink) { _iq = owner; Owner = name; Sink = sink; }
        public string Owner { get; }
        public IIqSink Sink { get; }
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) _iq.Release(this); }
    }

    sealed class Tap
    {
        /// <summary>
        /// Stage one decimates 1.536 MHz by 8 to 192 kHz; the IF path then decimates by 4 more to
        /// 48 kHz.
        /// </summary>
        readonly DecimatingFir _s1 = new(SdrFilters.LowPass(255, 82_000, SdrDsp.InputRate), 8),
            _s2;
        double _cr = 1, _ci;
        public float[] Output = new float[32784];

        public Tap(bool narrow) =>
            _s2 = narrow ? new DecimatingFir(SdrFilters.LowPass(127, 21_000, 192_000), 4) : null!;

        public void Reset()
        {
            _s1.Reset();
            _s2?.Reset();
            (_cr, _ci) = (1, 0);
        }

        public int Run(ReadOnlySpan<byte> u8, double offsetHz, bool mirror)
        {
            const double raw = SdrDsp.InputRate;
            // Eight decimation on two bytes per sample gives one output float per 16 input bytes,
            // plus slack.
            var needed = u8.Length / 16 + 4;
            if (Output.Length < needed) Output = new float[needed];
            // The negative step mixes the offset down to zero, centring the wanted signal.
            var step = -2 * Math.PI * offsetHz / raw;
            var (stepC, stepS) = (Math.Cos(step), Math.Sin(step));
            var (cr, ci) = (_cr, _ci);
            var n = 0;
            for (var k = 0; k + 1 < u8.Length; k += 2)
            {
                var i = U8[u8[k]];
                var q = U8[u8[k + 1]];
                var ur = (float)(i * cr - q * ci);
                var uq = (float)(i * ci + q * cr);
                (cr, ci) = (cr * stepC - ci * stepS,
                    cr * stepS + ci * stepC);
                if (!_s1.Push(ur, uq, out var a, out var b)) continue;
                if (_s2 != null && !_s2.Push(a, b, out a, out b)) continue;
                if (n + 2 > Output.Length) Array.Resize(ref Output, Output.Length * 2);
                Output[n++] = a;
                Output[n++] = mirror ? -b : b;
            }
            // Renormalise the oscillator once per block so rounding does not let its amplitude
            // drift across calls.
            var m = Math.Sqrt(cr * cr + ci * ci);
            _cr = cr / m;
            _ci = ci / m;
            return n;
        }
    }
}
