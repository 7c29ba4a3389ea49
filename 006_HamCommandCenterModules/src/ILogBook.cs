namespace HamCommandCenter.Modules;

/// The station's log: writing to it, asking whether a contact was worked or
/// is needed, looking up a call, and searching it.
public interface ILogBook
{
    bool Ready { get; }

    /// <summary>
    /// Takes raw ADIF fields keyed by field name, unlike WriteAsync's typed draft.
    /// </summary>
    Task<string> LogAsync(IReadOnlyDictionary<string, string> adif, CancellationToken ct = default);

    Task<LogResult> WriteAsync(QsoDraft qso, CancellationToken ct = default);

    /// <summary>
    /// Null band or mode leaves that part out of the check.
    /// </summary>
    bool Worked(string call, string? band = null, string? mode = null);

    LogNeed Needed(string call, string? band = null, string? mode = null, string? grid = null);

    Task<CallbookEntry?> LookupAsync(string call, CancellationToken ct = default);

    /// <summary>
    /// Returns at most max entries, twenty unless given.
    /// </summary>
    IReadOnlyList<LoggedContact> Recent(int max = 20);

    /// <summary>
    /// Default body returns an empty list, so logbooks without search still satisfy the interface.
    /// </summary>
    Task<IReadOnlyList<LogRecord>> FindAsync(LogQuery query, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<LogRecord>>(Array.Empty<LogRecord>());
}
