/*
 * Data shapes for award tracking and contest logging: award programs and their versioned rule
 * sets, per-organization award slots and applications, yearly DXCC tallies, contest entries,
 * special events and contest definitions. The classes hold no behavior. They refer to one another
 * only through Guid fields such as ProgramId, OrganizationId, LogbookId and ContestId, with no
 * navigation properties, so related rows have to be found by matching those ids. Most classes
 * carry a string-keyed dictionary (Extra, Rules, Result or CabrilloHeader) for values outside the
 * fixed columns.
 */
using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

public sealed class AwardProgram
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(40)] public string Code { get; set; } = "";       // WAS, ADIF-PART-A…
    [MaxLength(160)] public string Name { get; set; } = "";
    [MaxLength(80)] public string Sponsor { get; set; } = "";
    [MaxLength(24)] public string Kind { get; set; } = "native"; // native|plugin|adif|user
    public Dictionary<string, object?> Extra { get; set; } = [];
}

public sealed class AwardRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProgramId { get; set; }
    /// <summary>
    /// A new rule row starts at version 1 and marked active, and its rule body is held as a loose
    /// key/value map rather than typed fields.
    /// </summary>
    public int Version { get; set; } = 1;
    public Dictionary<string, object?> Rules { get; set; } = [];
    public bool Active { get; set; } = true;
}

public sealed class AwardSlot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid ProgramId { get; set; }
    /// <summary>
    /// OperatorId and QsoId are nullable, so a slot can exist without a specific operator or
    /// without a linked QSO.
    /// </summary>
    public Guid? OperatorId { get; set; }
    [MaxLength(80)] public string Dimension { get; set; } = "";
    [MaxLength(80)] public string SlotKey { get; set; } = "";
    public Guid? QsoId { get; set; }
    /// <summary>
    /// Status is a plain string rather than an enum and starts as "worked". GrantedAt stays null
    /// until something assigns it.
    /// </summary>
    [MaxLength(24)] public string Status { get; set; } = "worked"; // worked|confirmed|granted
    public DateTimeOffset? GrantedAt { get; set; }
    public Dictionary<string, object?> Extra { get; set; } = [];
}

public sealed class AwardApplication
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid ProgramId { get; set; }
    public DateTimeOffset SubmittedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// An application starts as "draft", yet SubmittedAt is already stamped with the construction
    /// time rather than being left empty.
    /// </summary>
    [MaxLength(24)] public string Status { get; set; } = "draft";
    public Dictionary<string, object?> Result { get; set; } = [];
}

public sealed class DxccYearStat
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid? OperatorId { get; set; }
    public int Year { get; set; }
    [MaxLength(12)] public string ModeGroup { get; set; } = "";
    [MaxLength(12)] public string Band { get; set; } = "";
    /// <summary>
    /// These are three separate counters for one year, mode group and band cell, optionally per
    /// operator. All of them start at zero.
    /// </summary>
    public int Worked { get; set; }
    public int ConfirmedLotw { get; set; }
    public int ConfirmedAny { get; set; }
    public Dictionary<string, object?> Extra { get; set; } = [];
}

public sealed class ContestEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid LogbookId { get; set; }
    public Guid ContestId { get; set; }
    [MaxLength(64)] public string Category { get; set; } = "";
    [MaxLength(16)] public string Power { get; set; } = "";
    [MaxLength(32)] public string Overlay { get; set; } = "";
    public DateTimeOffset? StartUtc { get; set; }
    public DateTimeOffset? EndUtc { get; set; }
    /// <summary>
    /// StartUtc and EndUtc are both optional. ClaimedScore starts at zero and Operators starts as
    /// an empty list of plain strings.
    /// </summary>
    public int ClaimedScore { get; set; }
    public List<string> Operators { get; set; } = [];
    public Dictionary<string, object?> CabrilloHeader { get; set; } = [];
}

public sealed class SpecialEvent
{
    public Guid OrganizationId { get; set; }
    public Guid? StationCallsignId { get; set; }
    [MaxLength(32)] public string Callsign { get; set; } = "";
    [MaxLength(160)] public string Name { get; set; } = "";
    [MaxLength(80)] public string Sponsor { get; set; } = "";
    public DateTimeOffset? StartUtc { get; set; }
    public DateTimeOffset? EndUtc { get; set; }
    [MaxLength(32)] public string QslManager { get; set; } = "";
    public Guid Id { get; set; } = Guid.NewGuid();
    public Dictionary<string, object?> Extra { get; set; } = [];
}

/// <summary>A contest definition (seeded from ContestSeed, or added when a log first names it).</summary>
public sealed class Contest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(64)] public string AdifId { get; set; } = "";
    [MaxLength(64)] public string CabrilloName { get; set; } = "";
    [MaxLength(200)] public string Name { get; set; } = "";
    [MaxLength(32)] public string ExchangeKind { get; set; } = "custom";
    [MaxLength(64)] public string Sponsor { get; set; } = "";
    public Dictionary<string, object?> Extra { get; set; } = [];
}
