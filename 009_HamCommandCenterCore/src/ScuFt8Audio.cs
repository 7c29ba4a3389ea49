using HamCommandCenter.Core.Radio;

namespace HamCommandCenter.Core;

/// <summary>
/// Adapts one <see cref="IScuDoor"/> to FT8's audio: RX is read from the door, TX is queued and
/// sent paced to real time plus a lead the door gives, clamped to <see cref="LeadMs"/>.
/// </summary>
public sealed class ScuFt8Audio : IFt8AudioIo
{
    /// <summary>Upper bound on how far ahead of real time queued TX samples are sent.</summary>
    public const int LeadMs = 900;
    /// <summary>
    /// 3,600,000 samples is 300 s of TX at 12000 Hz.
    /// </summary>
    public const int MaxBacklogSamples = 3_600_000;
    private const int Rate = 12000;                 // pacing rate of the queued TX PCM
    private const int ChunkSamples = 120;

    private readonly IScuDoor _link;
    private readonly object _gate = new();
    private readonly object _sendGate = new();
    private readonly Queue<short> _backlog = new();
    private readonly Func<long> _nowMs;
    private long _startMs = -1;
    private long _sent;                             // samples sent since _startMs
    private bool _pumping;

    /// <summary>The door under it.</summary>
    public IScuDoor Link => _link;

    public ScuFt8Audio(IScuDoor link) : this(link, () => Environment.TickCount64) { }

    internal ScuFt8Audio(IScuDoor link, Func<long> nowMs)
    {
        _link = link;
        _nowMs = nowMs;
    }

    /// <summary>
    /// RX comes from the door at 48000 Hz, while queued TX is paced at 12000 Hz.
    /// </summary>
    public int SampleRate => 48000;
    public string Hint => Connected ? "SCU " + _link.Status : _link.Status;
    public bool Connected => _link.Connected;

    public bool TryStart(out string error)
    {
        var ok = _link.EnsureConnected();
        error = ok ? "" : _link.Status;
        return ok;
    }

    public void Stop() { }

    public int Read(Span<short> dest, CancellationToken ct) => _link.ReadRx(dest, ct);

    /// <summary>
    /// Queue the samples, up to <see cref="MaxBacklogSamples"/>, and start pumping them out.
    /// </summary>
    public void Write(ReadOnlySpan<short> pcm12k)
    {
        if (pcm12k.Length == 0)
            return;
        bool start;
        lock (_gate)
        {
            // past the cap the samples are dropped
            foreach (var s in pcm12k)
            {
                if (_backlog.Count >= MaxBacklogSamples)
                    break;
                _backlog.Enqueue(s);
            }
            // Only the first write since the queue emptied starts the loop. The loop clears
            // _pumping under the same gate when it finds the queue empty, so a write can never
            // find the flag set with no loop left to drain its samples.
            start = !_pumping;
            _pumping = true;
        }
        // Sending here right away lets the first chunk go out without waiting for the 10 ms loop
        // tick.
        Pump();
        if (start)
            Task.Run(PumpLoopAsync);
    }

    /// <summary>Samples queued and not yet sent.</summary>
    public int Backlog
    {
        get { lock (_gate) return _backlog.Count; }
    }

    /// <summary>
    /// Send what the clock allows by now, serialised by the send gate.
    /// </summary>
    internal void Pump()
    {
        lock (_sendGate)
            PumpOnce();
    }

    /// <summary>Takes and writes what the clock allows, under the send gate, so the loop and a
    /// write can never send the same samples twice.</summary>
    private void PumpOnce()
    {
        short[]? chunk = null;
        lock (_gate)
        {
            if (_backlog.Count == 0)
                return;
            var now = _nowMs();
            // A start, or a backlog that fell behind real time, restarts the clock rather than
            // bursting to catch up.
            if (_startMs < 0 || _sent < (now - _startMs) * Rate / 1000)
            {
                _startMs = now;
                _sent = 0;
            }
            // The lead is clamped to 50..900 ms; for example a 200 ms lead lets 2400 samples go
            // ahead of real time.
            var lead = Math.Clamp(_link.TxLeadMs, 50, LeadMs);      // the door's value, guarded where it's used
            var target = (now - _startMs + lead) * Rate / 1000;
            var count = (int)Math.Min(_backlog.Count, Math.Max(0L, target - _sent));
            if (count > 0)
            {
                chunk = new short[count];
                for (var i = 0; i < count; i++)
                    chunk[i] = _backlog.Dequeue();
                _sent += count;
            }
        }
        // The write to the door happens outside _gate, so writers can keep queuing while it runs.
        // The send gate keeps chunks in order.
        if (chunk != null)
            _link.WriteTx(chunk);
    }

    private async Task PumpLoopAsync()
    {
        while (true)
        {
            Pump();
            lock (_gate)
            {
                if (_backlog.Count == 0)
                {
                    _pumping = false;
                    break;
                }
            }
            await Task.Delay(10).ConfigureAwait(false);
        }
    }

    public void CancelTx()
    {
        lock (_gate)
        {
            // drop the queue and restart the pacing clock
            _backlog.Clear();
            // -1 makes the next pump start a new clock.
            _startMs = -1;
            _sent = 0;
        }
        _link.CancelTx();
    }

    public void Dispose() { }
}
