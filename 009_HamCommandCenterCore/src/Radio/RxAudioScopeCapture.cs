namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Physical receiver audio scope. The separate audio device receives the radio's RX line,
/// independent of LORRALOR FT8 capture, and mic or loopback audio is never used.
/// </summary>
public sealed class RxAudioScopeCapture : IDisposable
{
    private readonly AfScopeSource _sink;
    private readonly Func<IFt8AudioIo> _ioFactory;
    private IFt8AudioIo _io;
    private CancellationTokenSource _cts;
    private Task _loop;
    private int _running;

    private static int LiveFlag;
    /// <summary>Interlock against a second receive stream; the rig monitor and FT8 decode share one adapter.</summary>
    public static int Live => Volatile.Read(ref LiveFlag);

    public RxAudioScopeCapture(AfScopeSource sink, Func<IFt8AudioIo> ioFactory)
    { _sink = sink; _ioFactory = ioFactory; }

    /// <summary>True if capture started. False if it was already running or the device could not open.</summary>
    public bool Start()
    {
        // _running guards this instance and LiveFlag guards the process, so a second capture, from
        // this or another instance, returns false.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return false;
        if (Interlocked.CompareExchange(ref LiveFlag, 1, 0) != 0)
        { Interlocked.Exchange(ref _running, 0); return false; }
        IFt8AudioIo candidate = _ioFactory();
        if (!candidate.TryStart(out _))
        {
            // A failed open releases both flags so a later Start can try again.
            try { candidate.Dispose(); } catch { }
            Interlocked.Exchange(ref LiveFlag, 0);
            Interlocked.Exchange(ref _running, 0);
            return false;
        }
        _io = candidate;
        _cts = new CancellationTokenSource();
        // Pump captures the token passed here, so Stop's cancel reaches the loop.
        _loop = Task.Run(() => Pump(_cts.Token));
        return true;
    }

    public void Stop()
    {
        // Exchange makes Stop run once; a second call or a Stop before Start returns at once.
        if (Interlocked.Exchange(ref _running, 0) == 0) return;
        try { _cts?.Cancel(); } catch { }
        try { _io?.Stop(); } catch { }
        // Waits at most 500 ms; a Read blocked past that is left behind while the device is
        // disposed.
        try { _loop?.Wait(500); } catch { }
        try { _io?.Dispose(); } catch { }
        _io = null;
        _loop = null;
        _cts?.Dispose();
        _cts = null;
        // The process-wide flag clears last, after the device is released.
        Interlocked.Exchange(ref LiveFlag, 0);
    }

    private void Pump(CancellationToken ct)
    {
        // Reads arrive in chunks of up to 480 samples; only the count returned is pushed.
        var scratch = new short[480];
        try
        {
            while (!ct.IsCancellationRequested && Volatile.Read(in _running) == 1)
            {
                int count = _io?.Read(scratch, ct) ?? 0;
                if (count > 0) _sink.Push(scratch.AsSpan(0, count));
            }
        }
        catch (OperationCanceledException)
        { }
        catch
        {
            // Device lost: leave the scope on its last payload until it is stopped.
        }
    }

    public void Dispose() => Stop();
}
