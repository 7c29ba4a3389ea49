/*
 * Reference rows for WWFF, POTA, SOTA and IOTA programs, plus a cache of callbook lookups. Each
 * row keeps a short reference code or callsign, a name or source, and an open-ended Extra or
 * Payload dictionary for fields beyond the fixed columns. RefWwff, RefPark and RefSummit carry a
 * Guid Id. RefIotaGroup, CallbookCache and RefIotaIsland have none and are told apart only by
 * their other fields, such as Ref, Callsign with Source, or IslandId.
 */
using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

/// <summary>WWFF reference row.</summary>
public sealed class RefWwff
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(24)] public string Ref { get; set; } = "";    // e.g. "KFF-0001"
    [MaxLength(200)] public string Name { get; set; } = "";
    public Dictionary<string, object?> Extra { get; set; } = [];
}

/// <summary>IOTA group reference row.</summary>
public sealed class RefIotaGroup
{
    [MaxLength(16)] public string Ref { get; set; } = "";    // IOTA ref, e.g. "EU-001"
    [MaxLength(200)] public string Name { get; set; } = "";
    public int? Dxcc { get; set; }
    public Dictionary<string, object?> Extra { get; set; } = [];
}

/// <summary>QRZ.com / HamQTH response cache.</summary>
public sealed class CallbookCache
{
    [MaxLength(32)] public string Callsign { get; set; } = "";
    [MaxLength(16)] public string Source { get; set; } = "";     // qrz | hamqth
    public Dictionary<string, object?> Payload { get; set; } = [];
    /// <summary>
    /// FetchedAt defaults to the construction time, giving each cached Payload a timestamp for
    /// judging its age.
    /// </summary>
    public DateTimeOffset FetchedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Notes { get; set; } = "";
}

/// <summary>POTA park reference row.</summary>
public sealed class RefPark
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(24)] public string Ref { get; set; } = "";    // e.g. "US-0001"
    [MaxLength(200)] public string Name { get; set; } = "";
    /// <summary>
    /// Program defaults to "pota", so a park row created without an explicit program counts as
    /// POTA.
    /// </summary>
    [MaxLength(16)] public string Program { get; set; } = "pota";
    [MaxLength(64)] public string Country { get; set; } = "";
    [MaxLength(64)] public string Location { get; set; } = "";
    public Dictionary<string, object?> Extra { get; set; } = [];
}

/// <summary>SOTA summit reference row.</summary>
public sealed class RefSummit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(24)] public string Ref { get; set; } = "";    // e.g. "W7W/KG-001"
    [MaxLength(200)] public string Name { get; set; } = "";
    [MaxLength(64)] public string Association { get; set; } = "";
    public int Points { get; set; }
    public Dictionary<string, object?> Extra { get; set; } = [];
}

/// <summary>One island of an IOTA group; QSOs point at it through IotaIslandId.</summary>
public sealed class RefIotaIsland
{
    public int IslandId { get; set; }
    /// <summary>
    /// The parent group is referenced by its Ref string, with the same 16-character cap, rather
    /// than by a Guid, since RefIotaGroup has no Guid Id.
    /// </summary>
    [MaxLength(16)] public string GroupRef { get; set; } = "";
    [MaxLength(200)] public string Name { get; set; } = "";
    public Dictionary<string, object?> Extra { get; set; } = [];
}
