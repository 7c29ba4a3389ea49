/*
 * Decouples audio capture from slower processing. Enqueue copies each block into a locked queue
 * and signals an event, and one background thread takes blocks in arrival order and hands each to
 * the consumer callback. Once the queued total passes MaxSamples, the oldest blocks are discarded
 * and counted in Drops.
 */
namespace Lorralor.Deep;

/// <summary>Single background thread consuming queued PCM blocks; the oldest blocks are dropped past <see cref="MaxSamples"/>.</summary>
public sealed class DeepWorker : IDisposable
{
    private readonly Action<short[]> _consume;
    private readonly Queue<short[]> _q = new();
    private readonly object _gate = new();
    private readonly AutoResetEvent _pulse = new(false);
    private volatile bool _run = true;
    private readonly Thread _thread;
    private int _queued;
    private int _drops;

    private const int MaxSamples = 192_000;

    public DeepWorker(Action<short[]> consume)
    {
        _consume = consume;
        _thread = new Thread(Loop) { IsBackground = true, Name = "LORRALOR DeepCopy" };
        _thread.Start();
    }

    public int Drops => Volatile.Read(ref _drops);

    public void Enqueue(ReadOnlySpan<short> pcm)
    {
        if (pcm.Length == 0 || !_run)
            return;
        var copy = pcm.ToArray();
        lock (_gate)
        {
            _q.Enqueue(copy);
            _queued += copy.Length;
            // A block larger than the cap is dropped as well, because trimming continues until the
            // total fits or the queue is empty. For example, 190,000 queued plus 4,800 sheds the
            // oldest blocks until at most 192,000 remain.
            while (_queued > MaxSamples && _q.Count > 0)
            {
                var dump = _q.Dequeue();
                _queued -= dump.Length;
                Interlocked.Add(ref _drops, dump.Length);
            }
        }
        // Enqueue can overlap Dispose, so an already disposed event is ignored.
        try { _pulse.Set(); } catch (ObjectDisposedException) { }
    }

    public void ClearQueue()
    {
        lock (_gate)
        {
            _q.Clear();
            // Samples removed here are not added to Drops.
            _queued = 0;
        }
    }

    private void Loop()
    {
        while (_run)
        {
            short[]? buf = null;
            lock (_gate)
            {
                if (_q.Count > 0)
                {
                    buf = _q.Dequeue();
                    _queued -= buf.Length;
                }
            }
            if (buf is null)
            {
                // The 50 ms timeout lets the loop recheck _run even when no signal arrives.
                try { _pulse.WaitOne(50); }
                catch (ObjectDisposedException) { break; }
                continue;
            }
            try { _consume(buf); }
            catch { /* a failing block is skipped */ }
        }
    }

    public void Dispose()
    {
        _run = false;
        try { _pulse.Set(); } catch (ObjectDisposedException) { }
        // Waits at most 800 ms for the loop to notice _run and return before the event is
        // disposed.
        _thread.Join(800);
        _pulse.Dispose();
    }
}
