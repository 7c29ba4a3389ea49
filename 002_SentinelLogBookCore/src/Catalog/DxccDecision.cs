namespace SentinelLogBook.Core.Catalog;

/// <summary>
/// The outcome of mapping a callsign to an entity.
/// </summary>
/// <param name="Adif">The ARRL DXCC number, or null where there is none.</param>
/// <param name="Name">Entity name; empty where there is none.</param>
/// <param name="Continent">"EU", "NA", ...; empty where unknown.</param>
/// <param name="CqZone">CQ zone (1-40), or null.</param>
/// <param name="ItuZone">ITU zone (1-90), or null.</param>
/// <param name="Source">Which matcher decided; "none" where nothing did.</param>
/// <param name="Invalid">A banned (impossible) call — never mapped.</param>
/// <param name="Unmapped">Nothing matched at all.</param>
public readonly record struct DxccDecision(
    int? Adif,
    string Name,
    string Continent,
    int? CqZone,
    int? ItuZone,
    string Source,
    bool Invalid = false,
    bool Unmapped = false)
{
    /// <summary>Nothing matches and there is nothing to say.</summary>
    public static DxccDecision None { get; } = new(null, "", "", null, null, "none", false, true);

    /// <summary>
    /// A call that is not worth looking up; <paramref name="source"/> names why
    /// it was skipped.
    /// </summary>
    public static DxccDecision Banned(string source) => new(null, "", "", null, null, source, Invalid: true);
}
