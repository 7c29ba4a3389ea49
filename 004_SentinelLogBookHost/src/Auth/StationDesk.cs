namespace SentinelLogBook.Host.Auth;

/// <summary>
/// The signed-in operator for the whole station process.
///
/// The shack has one operator and one keyboard, so the desk belongs to the *process*
/// rather than to a web browser.
///
/// Between sign-in and sign-out <see cref="Current"/> is the operator; outside a
/// session it's empty, and whatever ingest log was already bound is used instead.
/// </summary>
public sealed class StationDesk
{
    private readonly object _gate = new();
    private OperatorSession? _session;
    private string? _ingestPath;

    /// <summary>The operator at the keyboard, or null when there is none.</summary>
    public OperatorSession? Current { get { lock (_gate) return _session; } }

    public Guid? UserId => Current?.UserId;

    public string? SqlitePath
    {
        get
        {
            lock (_gate) return _session?.SqlitePath ?? _ingestPath;
        }
    }

    /// <summary>Records a fresh sign-in.</summary>
    public void SignIn(OperatorSession session)
    {
        lock (_gate)
        {
            _session = session;
            if (session.HasLog) _ingestPath = session.SqlitePath;
        }
    }

    /// <summary>Records the log the operator has chosen, keeping them signed in.</summary>
    public void Select(OperatorSession session)
    {
        lock (_gate)
        {
            _session = session;
            if (session.HasLog) _ingestPath = session.SqlitePath;
        }
    }

    /// <summary>Ends the session — <see cref="SqlitePath"/> keeps the last ingest log.</summary>
    public void SignOut()
    {
        lock (_gate)
        {
            _session = null;
        }
    }
}
