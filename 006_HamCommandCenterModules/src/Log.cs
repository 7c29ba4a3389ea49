/*
 * Defines the records a log book hands back (need flags for a call, callbook details and logged
 * contacts), plus a log book whose every answer is fixed and neutral. NoLogBook is never ready,
 * nothing is worked or needed, lookups find nothing, the recent list is empty, and writes return a
 * message saying logging is off.
 */
namespace HamCommandCenter.Modules;

/// <summary>
/// Each New flag sits beside the value it refers to, such as NewState with State, and every member
/// defaults to false, empty or zero.
/// </summary>
public sealed record LogNeed
{
    public bool Ready { get; init; }
    public string Entity { get; init; } = "";
    public bool NewEntity { get; init; }
    public bool NewBand { get; init; }
    public bool NewSlot { get; init; }
    public bool NewGrid { get; init; }
    public bool NewCall { get; init; }
    public bool Lotw { get; init; }
    public bool Eqsl { get; init; }
    public string Prefix { get; init; } = "";
    public bool NewPrefix { get; init; }
    public string State { get; init; } = "";
    public bool NewState { get; init; }
    public string Province { get; init; } = "";
    public bool NewProvince { get; init; }
    public int CqZone { get; init; }
    public bool NewZone { get; init; }
    public string Continent { get; init; } = "";
    public bool NewContinent { get; init; }
    public bool NewMarathon { get; init; }
    public string FieldRef { get; init; } = "";
    public string FieldProgram { get; init; } = "";
    public bool NewFieldRef { get; init; }

    /// <summary>
    /// Shared instance with every member at its default, so Ready is false and no flag is set.
    /// </summary>
    public static readonly LogNeed None = new();
}

public sealed record CallbookEntry
{
    public string Call { get; init; } = "";
    public string Name { get; init; } = "";
    public string Qth { get; init; } = "";
    public string Grid { get; init; } = "";
    public string Country { get; init; } = "";
    public string State { get; init; } = "";
    /// <summary>
    /// Zones and coordinates are nullable, so a missing value stays null instead of reading as
    /// zero.
    /// </summary>
    public int? CqZone { get; init; }
    public int? ItuZone { get; init; }
    public double? Lat { get; init; }
    public double? Lon { get; init; }
}

public sealed record LoggedContact
{
    public string Call { get; init; } = "";
    public DateTimeOffset Utc { get; init; }
    public string Band { get; init; } = "";
    public string Mode { get; init; } = "";
    public double FreqMhz { get; init; }
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public string Grid { get; init; } = "";
    public string Name { get; init; } = "";
}

public sealed class NoLogBook : ILogBook
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoLogBook Instance = new();
    /// <summary>
    /// LogAsync returns this text as is and WriteAsync wraps it in its result, so both paths report
    /// the same reason.
    /// </summary>
    public const string Off = "LOG is off (SETUP, Modules): QSO not logged";

    public bool Ready => false;

    public Task<string> LogAsync(
        IReadOnlyDictionary<string, string> adif,
        CancellationToken ct = default) => Task.FromResult(Off);

    public Task<LogResult> WriteAsync(QsoDraft qso, CancellationToken ct = default) =>
        Task.FromResult(LogResult.Off(Off));

    /// <summary>
    /// Band and mode are ignored, and no call is ever reported as worked.
    /// </summary>
    public bool Worked(string call, string? band = null, string? mode = null) => false;

    public LogNeed Needed(string call, string? band = null, string? mode = null, string? grid = null)
        => LogNeed.None;

    /// <summary>
    /// Returns an already completed task holding null, so callers that await it get no entry at
    /// once.
    /// </summary>
    public Task<CallbookEntry?> LookupAsync(string call, CancellationToken ct = default) =>
        Task.FromResult<CallbookEntry?>(null);

    /// <summary>
    /// max is ignored, so even a zero or negative value yields the same empty list.
    /// </summary>
    public IReadOnlyList<LoggedContact> Recent(int max = 20) => Array.Empty<LoggedContact>();
}
