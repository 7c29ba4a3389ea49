/*
 * Turns receive audio into spectrum lines for the Audio pane. The first Request starts one
 * background pump thread, and disposing the last handle cancels and joins it. While _behindDoor is
 * true and a tap exists, the pump subscribes to that tap; otherwise it opens its own port and
 * reads from it. Both paths feed Push, which resamples to 12 kHz into a 4096-sample ring and,
 * every hop, stores a spectrum or blank line in a 160-entry history. Latest and Since read that
 * history under _gate.
 */
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Radio;

/// <summary>The Audio pane's lines over a <em>dedicated</em> receive stream on the
/// selected rig's audio card. Released when no subscriber wants it: an idle Audio tab
/// holds nothing.</summary>
public sealed class RadioAf : IAfFeed, IDisposable
{
    public const string PortOwner = "af";
    public const int HistoryLines = 160;
    /// <summary>
    /// 960 samples at 12 kHz are 80 ms, matching HopMs, so 160 lines cover 12.8 s.
    /// </summary>
    const int Hop12k = 960;                               // 80 ms hop

    readonly Func<RadioAudio> _radio;
    readonly Func<bool> _behindDoor;
    /// <summary>One read of LORRALOR's own card, shared, or null when nothing is wanted.</summary>
    readonly Action<Action<short[], int>?>? _doorTap;
    long _lastAudioMs;

    public RadioAf(Func<RadioAudio> radio) : this(radio, () => false, null) { }

    public RadioAf(Func<RadioAudio> radio, Func<bool> behindDoor, Action<Action<short[], int>?>? doorTap)
    {
        _radio = radio;
        _behindDoor = behindDoor;
        _doorTap = doorTap;
    }

    /// <summary>
    /// True when Push ran within the last 2000 ms, whichever path delivered the audio.
    /// </summary>
    public bool Fresh => Environment.TickCount64 - Interlocked.Read(ref _lastAudioMs) < 2_000;
    public bool Available => _hearing;
    public int HighHz => 5000;
    public int Bins => 800;
    public int HopMs => 80;

    readonly object _gate = new();
    readonly HashSet<Handle> _requests = new();

    /// <summary>Who wants lines. The dedicated stream is held exactly while any owner does.</summary>
    public IReadOnlyList<string> Owners { get { lock (_gate) return [.. _requests.Select(h => h.Owner)]; } }

    public IDisposable Request(string owner)
    {
        // Each call makes a new handle, so one owner requesting twice holds two entries.
        var handle = new Handle(this, string.IsNullOrWhiteSpace(owner) ? "?" : owner.Trim());
        lock (_gate)
        {
            _requests.Add(handle);
            // Only the first request starts the thread; later ones share it.
            if (_pump == null)
            {
                _stop = new CancellationTokenSource();
                var ct = _stop.Token;
                _pump = new Thread(() => Pump(ct)) { IsBackground = true, Name = "radio-af" };
                _pump.Start();
            }
        }
        return handle;
    }

    void Release(Handle h)
    {
        Thread? joinee = null;
        lock (_gate)
        {
            // Leaves unless this handle was present and was the last one, so a second release does
            // nothing.
            if (!_requests.Remove(h) || _requests.Count > 0) return;
            _stop?.Cancel();
            joinee = _pump;
            _pump = null;
            _stop = null;
        }
        // The join happens outside the lock because the pump's Line and BlankLine take _gate, and
        // joining while holding it could deadlock. The wait is bounded at 1.5 s.
        joinee?.Join(1500);
    }

    // 12 kHz PCM, 12 s of lines. One reader thread is the only writer; the UI polls.
    readonly AfLine[] _ring = new AfLine[HistoryLines];
    readonly short[] _ring12 = new short[4096];
    int _w, _hopPeak, _quietRun;
    const int QuietRestart = 240;
    public const int SilencePeak = 8;
    readonly short[] _window = new short[4096];
    readonly Ft8SpectrumAgc _agc = new();
    int _filled, _sinceHop;
    long _seq;
    Thread? _pump;
    CancellationTokenSource? _stop;
    volatile bool _hearing;

    public AfLine? Latest
    {
        get { lock (_gate) return _seq == 0 ? null : _ring[(_seq - 1) % HistoryLines]; }
    }

    public IReadOnlyList<AfLine> Since(long seq, int max)
    {
        lock (_gate)
        {
            if (_seq == 0 || max <= 0) return Array.Empty<AfLine>();
            var from = Math.Max(Math.Max(seq + 1, _seq - HistoryLines + 1), 1);
            from = Math.Max(from, _seq - max + 1);        // cap the reply
            var list = new List<AfLine>((int)Math.Max(0, _seq - from + 1));
            for (var s = from; s <= _seq; s++) list.Add(_ring[(s - 1) % HistoryLines]);
            return list;
        }
    }

    public void Push(ReadOnlySpan<short> pcm, int rate)
    {
        if (pcm.IsEmpty) return;
        Interlocked.Exchange(ref _lastAudioMs, Environment.TickCount64);
        var mono = new short[pcm.Length];
        var n = Ft8Pcm.To12k(pcm, rate, mono);
        for (var i = 0; i < n; i++)
        {
            var s = mono[i];
            // Math.Abs of short.MinValue overflows, so that sample counts as full scale.
            var peak = s == short.MinValue ? short.MaxValue : Math.Abs(s);
            if (peak <= SilencePeak) _quietRun++;
            else
            {
                // After 240 quiet samples (20 ms), the next loud sample empties the window so
                // audio before the gap is not mixed into new lines.
                if (_quietRun >= QuietRestart) _filled = 0;
                _quietRun = 0;
            }
            _ring12[_w] = s;
            _w = (_w + 1) % _ring12.Length;
            if (_filled < _ring12.Length) _filled++;
            if (peak > _hopPeak) _hopPeak = peak;
            if (++_sinceHop >= Hop12k)
            {
                _sinceHop = 0;
                // A silent hop empties the window and emits an all-zero line. A loud hop emits a
                // line only once 2048 samples (about 170 ms) are buffered; otherwise no line is
                // added.
                if (_hopPeak <= SilencePeak) { _filled = 0; BlankLine(); }
                else if (_filled >= _ring12.Length / 2) Line();
                _hopPeak = 0;
            }
        }
    }

    void BlankLine()
    {
        lock (_gate)
        {
            _seq++;
            _ring[(_seq - 1) % HistoryLines] = new AfLine(_seq, 5000,
                new byte[800], DateTimeOffset.UtcNow);
        }
    }

    void Line()
    {
        int[] bins = new int[800];
        // Oldest buffered sample; the loop unwraps the ring into _window in time order.
        var start = (_w - _filled + _ring12.Length) % _ring12.Length;
        for (var i = 0; i < _filled; i++) _window[i] = _ring12[(start + i) % _ring12.Length];
        Ft8Spectrum.Fill(_window.AsSpan(0, _filled), bins, _agc);
        var bytes = new byte[bins.Length];
        // A bin of 40 becomes 102, and any bin of 100 or more clamps to 255.
        for (var b = 0; b < bins.Length; b++) bytes[b] = (byte)Math.Clamp((int)Math.Round(bins[b] * 2.55), 0, 255);
        lock (_gate)
        {
            _seq++;
            _ring[(_seq - 1) % HistoryLines] = new AfLine(_seq, 5000, bytes, DateTimeOffset.UtcNow);
        }
    }

    void Pump(CancellationToken ct)
    {
        var pcm = new short[4800];
        while (!ct.IsCancellationRequested)
        {
            // LORRALOR's own port while it holds the card.
            if (_doorTap != null && _behindDoor())
            {
                // The tap may deliver from its own thread; gate its pushes against each other.
                var gate = new object();
                // A fresh lock per subscription serialises tap callbacks that arrive on other
                // threads.
                _doorTap((p, r) => { lock (gate) Push(p, r); });
                while (!ct.IsCancellationRequested && _behindDoor())
                {
                    // Polled every 500 ms: hearing means the tap delivered audio in the last 2 s.
                    _hearing = Fresh;
                    ct.WaitHandle.WaitOne(500);
                }
                // Unsubscribes before the loop falls back to opening the port.
                _doorTap(null);
                _hearing = false;
                continue;
            }
            var port = _radio().OpenPort(PortOwner, false);
            try
            {
                // A port that will not start is retried every 2 s.
                if (!port.TryStart(out _))
                {
                    _hearing = false;
                    ct.WaitHandle.WaitOne(2000);
                    continue;
                }
                _hearing = true;
                var zeros = 0;
                while (!ct.IsCancellationRequested)
                {
                    int n;
                    try { n = port.Read(pcm, ct); }
                    catch (OperationCanceledException) { break; }
                    catch (Exception) { break; }
                    // More than 100 empty reads in a row (about 2 s at 20 ms each) drop the port
                    // and reopen it.
                    if (n <= 0) { if (++zeros > 100) break; ct.WaitHandle.WaitOne(20); continue; }
                    zeros = 0;
                    Push(pcm.AsSpan(0, n), port.SampleRate);
                    // Leaves the read loop so the outer loop switches to the tap.
                    if (_doorTap != null && _behindDoor()) break;   // handed back: re-subscribe
                }
                _hearing = false;
            }
            finally { port?.Dispose(); }
        }
    }

    /// <summary>
    /// Clears every request, so handles disposed afterwards find nothing to remove.
    /// </summary>
    public void Dispose()
    {
        Thread? joinee;
        lock (_gate)
        {
            _requests.Clear();
            _stop?.Cancel();
            joinee = _pump;
            _pump = null;
        }
        joinee?.Join(1500);
    }

    sealed class Handle : IDisposable
    {
        readonly RadioAf _af;
        int _done;
        public Handle(RadioAf af, string owner) { _af = af; Owner = owner; }
        public string Owner { get; }
        /// <summary>
        /// The exchange lets only the first Dispose reach Release.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) _af.Release(this); }
    }
}
