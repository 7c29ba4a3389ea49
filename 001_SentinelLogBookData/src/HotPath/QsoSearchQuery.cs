using SentinelLogBook.Data.Search;

namespace SentinelLogBook.Data.HotPath;

/// <summary>
/// Caller-controlled filters that the engine combines into one SELECT.
/// </summary>
public sealed class QsoSearchQuery
{
    /// <summary>
    /// Null means no logbook restriction, and each other null or empty filter below likewise adds
    /// nothing to the WHERE clause.
    /// </summary>
    public Guid? LogbookId { get; set; }

    /// <summary>Restrict the query to a known id set.</summary>
    public IReadOnlyList<Guid>? Ids { get; set; }
    public string? Call { get; set; }
    public string? Band { get; set; }
    public string? Mode { get; set; }
    /// <summary>
    /// Whole calendar year of the contact start time, e.g. 2023 covers that year only.
    /// </summary>
    public int? Year { get; set; }
    public string? Text { get; set; }
    public string? Qsl { get; set; }
    public string? Sat { get; set; }
    public string? Pota { get; set; }
    public string? Sota { get; set; }
    public string? Iota { get; set; }
    public string? Wwff { get; set; }
    public string? Dxcc { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }

    /// <summary>Expert filter pills. Each is an exact case-insensitive
    /// match like Dxcc / Sat above. `EmptyDxcc` selects only rows where the
    /// country hasn't been filled in yet. `UnsealedCallbookOnly` selects
    /// rows that haven't been backfilled from a callbook yet.</summary>
    public string? Grid { get; set; }
    public string? State { get; set; }
    /// <summary>CNTY pill — same exact-match shape as Grid/State.</summary>
    public string? Cnty { get; set; }
    /// <summary>CONT pill — continent code.</summary>
    public string? Cont { get; set; }
    /// <summary>
    /// Zone numbers as integers; null leaves zones unfiltered.
    /// </summary>
    public int? Cqz { get; set; }
    public int? Ituz { get; set; }
    /// <summary>QSO propagation mode — wordset like Qsl.</summary>
    public string? Prop { get; set; }
    /// <summary>
    /// Matches the QsoRow.Source value stored on each contact.
    /// </summary>
    public string? SourceFilter { get; set; }
    /// <summary>
    /// A flag rather than a string, so false never narrows; only true adds the empty-country
    /// condition.
    /// </summary>
    public bool EmptyDxcc { get; set; }
    public bool UnsealedCallbookOnly { get; set; }
    /// <summary>CALL MATCH — `starts` | `contains` | `exact` | `matches`.</summary>
    public string? CallMode { get; set; }
    public string? Pfx { get; set; }
    public string? Station { get; set; }
    public string? Operator { get; set; }
    public string? Name { get; set; }
    public string? QthFilter { get; set; }
    /// <summary>
    /// Page size defaults to 200 rows; Skip is the row offset, so page three of 200 is Skip 400,
    /// Take 200.
    /// </summary>
    public int Take { get; set; } = 200;
    /// <summary>
    /// Zero starts at the first matching row of the sort order.
    /// </summary>
    public int Skip { get; set; }

    /// <summary>Wordset on the cached DXCC entity status:
    /// `current` | `deleted` | `unknown` or comma-joined.</summary>
    public string? EntityStatus { get; set; }
    /// <summary>Restrict the match to rows tagged with a specific
    /// contest id.</summary>
    public string? ContestId { get; set; }
    /// <summary>Decimal kHz from/to.</summary>
    public string? FreqFrom { get; set; }
    /// <summary>
    /// Kept as text like FreqFrom, so a value such as "14074.5" is only parsed where the query is
    /// built.
    /// </summary>
    public string? FreqTo { get; set; }
    /// <summary>Wordset against the ADIF band enum (160M / 80M / …).</summary>
    public string? Bands { get; set; }
    /// <summary>`DX` or `LOCAL`.</summary>
    public string? ProgramRole { get; set; }
    /// <summary>Only rows without a grid.</summary>
    public bool EmptyGrid { get; set; }
    /// <summary>True when the QSO has no satellite name.</summary>
    public bool NotSatellite { get; set; }
    /// <summary>List of DXCC ADIF codes to match.</summary>
    public IReadOnlyList<int>? DxccIn { get; set; }
    /// <summary>State / subdivision wordset.</summary>
    public IReadOnlyList<string>? StateIn { get; set; }
    /// <summary>VUCC grid prefixes (4-char).</summary>
    public IReadOnlyList<string>? Grid4In { get; set; }
    /// <summary>Each element is a (band, grid4) pair so the engine can build
    /// the per-cell "grid prefix not yet seen on this band" filter.</summary>
    public IReadOnlyList<VuccBandFilter>? VuccNeeded { get; set; }

    /// <summary>The parsed search-term tree. When non-null the engine
    /// renders the tree into WHERE SQL.</summary>
    public QsoQueryNode? Tree { get; set; }
    /// <summary>Sort clause.</summary>
    public string? Sort { get; set; }

    /// <summary>Collection-level browse filter: DX / LOCAL / CW / PHONE /
    /// DIGITAL / SAT / POTA. null / empty ⇒ no narrowing.</summary>
    public string? Preset { get; set; }
    /// <summary>Award query-template narrowing by band ("80M") or mode
    /// ("SSB"). null / empty ⇒ off.</summary>
    public string? AwardBand { get; set; }
    public string? AwardMode { get; set; }

}

/// <summary>
/// One band paired with the 4-character grid prefixes still needed on it, so each band gets its own
/// prefix list.
/// </summary>
public sealed class VuccBandFilter
{
    public required string Band { get; init; }
    /// <summary>
    /// A band with an empty list contributes no grid cells.
    /// </summary>
    public required IReadOnlyList<string> Grid4 { get; init; }
}

/// <summary>
/// One QSO row in the shape the search surfaces consume.
/// </summary>
public sealed class QsoRow
{
    /// <summary>
    /// Keys the row; the search filter's Ids list is matched against it.
    /// </summary>
    public Guid Id { get; set; }
    public DateTimeOffset StartUtc { get; set; }
    public string ContactedCall { get; set; } = "";
    public string Band { get; set; } = "";
    public string Mode { get; set; } = "";
    /// <summary>
    /// Hertz here, while the search filter takes kHz, so 14074 kHz appears as 14074000.
    /// </summary>
    public long? FreqHz { get; set; }
    public string RstSent { get; set; } = "";
    public string RstRcvd { get; set; } = "";
    public string Name { get; set; } = "";
    public string Qth { get; set; } = "";
    /// <summary>
    /// Nullable because the country may not be filled in yet, the case EmptyDxcc selects.
    /// </summary>
    public string? CountryName { get; set; }
    public string? Gridsquare { get; set; }
    public string Comment { get; set; } = "";
    public string Source { get; set; } = "";
    public string SatName { get; set; } = "";
    public string? Iota { get; set; }
    public string IdentityKey { get; set; } = "";
    public string Pota { get; set; } = "";
    public string Sota { get; set; } = "";
    public string Wwff { get; set; } = "";
    public string Lotw { get; set; } = "";
    public string Qrz { get; set; } = "";
    public string Eqsl { get; set; } = "";
    public string Clublog { get; set; } = "";
}
