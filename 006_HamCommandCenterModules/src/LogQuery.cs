namespace HamCommandCenter.Modules;

/// What a module asks of logged QSOs.
public sealed record LogQuery
{
    public string Call { get; init; } = "";

    /// ADIF spelling for both. Empty means any.
    public string Band { get; init; } = "";
    public string Mode { get; init; } = "";

    /// Null means open-ended.
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? To { get; init; }

    /// <summary>
    /// Caps the results; one hundred unless set.
    /// </summary>
    public int Limit { get; init; } = 100;

    /// Further ADIF field conditions, using ADIF's own spellings.
    public IReadOnlyDictionary<string, string> Filters { get; init; }
}
