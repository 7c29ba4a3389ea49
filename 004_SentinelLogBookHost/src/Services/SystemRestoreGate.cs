namespace SentinelLogBook.Host.Services;

/// <summary>Process-lifetime block on user sync during a whole-DB file swap.
/// <para>Deliberately not per-user: the block holds against every account at once.</para></summary>
public sealed class SystemRestoreGate
{
    /// <summary>
    /// Zero means no restore; one means a swap is under way.
    /// </summary>
    private int _restoring;

    public bool IsSystemRestoring => Volatile.Read(ref _restoring) != 0;

    /// <summary>Raise the block; disposing the lease releases it.</summary>
    public IDisposable Enter()
    {
        // Only one caller can move the flag from zero to one; a second concurrent restore fails
        // instead of sharing the block.
        if (Interlocked.CompareExchange(ref _restoring, 1, 0) != 0)
            throw new InvalidOperationException("a system restore is already in progress");
        return new Lease(this);
    }

    private void Exit() => Volatile.Write(ref _restoring, 0);

    private sealed class Lease(SystemRestoreGate gate) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Repeated disposes of the same lease release the block once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            gate.Exit();
        }
    }
}
