namespace SentinelLogBook.Host.Auth;

/// <summary>
/// The operator a queued background job authors as.
///
/// The request context is per-request, so a background job learns *who* its log writes
/// belong to from state that flows with the async call tree. <c>AsyncLocal</c> is the
/// mechanism — ambient, automatic, and scoped by <c>using</c>.
/// </summary>
public static class BackgroundOperator
{
    private static readonly AsyncLocal<OperatorSession?> Holder = new();

    /// <summary>The session jobs on this call tree author under; null outside one.</summary>
    public static OperatorSession? Value => Holder.Value;

    /// <summary>Adopts <paramref name="session"/> for the duration of a job scope.</summary>
    public static IDisposable Use(OperatorSession session)
    {
        var previous = Holder.Value;
        Holder.Value = session;
        return new Scope(previous);
    }

    private sealed class Scope(OperatorSession? previous) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Holder.Value = previous;
        }
    }
}
