/*
 * Keeps the latest 4096 samples of 12 kHz audio in a ring and turns them into scope frames through
 * TryPublishLocked, using the dial, mode and pitch recorded by NoteDial. Push publishes only once
 * 256 samples are held and 80 ms have passed since the last publish. A dial change publishes at
 * once. All state is guarded by _gate, and the Frame event is raised only after the lock is
 * released.
 */
namespace HamCommandCenter.Core.Radio;
/// <summary>
/// Rolling AF tap. Demodulated 12 kHz mono is pushed in; the ring is one
/// FFT width, and once enough samples are in it a frame is published at
/// most every 80 ms, or at once when the dial moves.
/// </summary>
public sealed partial class AfScopeSource : IRfScopeSource
{
    readonly object _gate = new();
    readonly short[] _ring = new short[AfScopeFrame.FftSize];
    /// <summary>
    /// _at is the next slot to write; _fill counts the samples held and stops at the ring length.
    /// </summary>
    int _at, _fill;
    int _gen;
    long _hopAt;
    readonly AfScopeFloor _floor = new();
    int _spanHz = AfScopeFrame.DefaultSpanHz;
    uint _dialHz;
    string _mode = "USB";
    int _pitchHz = 700;
    RfScopeFrame? _latest;

    public int SpanHz
    {
        get { lock (_gate) return _spanHz; }
        // Snaps to 1500, 3000 or 6000; for example, 2000 becomes 1500.
        set { lock (_gate) _spanHz = AfScopeFrame.ClampSpan(value); }
    }

    public RfScopeFrame? Latest { get { lock (_gate) return _latest; } }

    public event Action<RfScopeFrame>? Frame;

    public void NoteDial(uint hz, string mode, int pitchHz)
    {
        RfScopeFrame? fresh = null;
        lock (_gate)
        {
            bool dialMoved = false;
            if (AfScopeFrame.DialOk(hz) && hz != _dialHz)
            {
                _dialHz = hz;
                dialMoved = true;
            }

            if (!string.IsNullOrWhiteSpace(mode))
                _mode = mode.Trim();
            if (pitchHz > 0)
                _pitchHz = pitchHz;
            if (dialMoved)
            {
                // Zeroing the throttle stamp lets the next Push publish without waiting the 80 ms.
                _hopAt = 0;
                fresh = TryPublishLocked();
            }
        }

        if (fresh is not null)
            Frame?.Invoke(fresh);
    }

    public void Push(ReadOnlySpan<short> pcm12k)
    {
        if (pcm12k.IsEmpty)
            return;
        RfScopeFrame? fresh = null;
        lock (_gate)
        {
            for (int i = 0; i < pcm12k.Length; i++)
            {
                _ring[_at] = pcm12k[i];
                _at = (_at + 1) % _ring.Length;
                if (_fill < _ring.Length)
                    _fill++;
            }

            long now = Environment.TickCount64;
            // TickCount64 counts milliseconds, so this allows at most one publish per 80 ms.
            if (_fill < 256 || now - _hopAt < 80)
                return;
            _hopAt = now;
            fresh = TryPublishLocked();
        }

        if (fresh is not null)
            Frame?.Invoke(fresh);
    }

    public void Clear()
    {
        lock (_gate)
        {
            // _hopAt is left alone, so the 80 ms throttle still applies after a clear.
            _fill = 0;
            _at = 0;
            _latest = null;
        }
    }
}
