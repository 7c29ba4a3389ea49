/*
 * Plain data classes for records that belong to one organization: operators, station callsigns,
 * station locations, logbooks, import batches, sync cursors and audit entries. Each class gets a
 * fresh Guid Id when it is constructed and carries an OrganizationId that ties it to its owner; of
 * these classes, only Logbook also holds an Organization reference. Most string properties default
 * to empty rather than null, and MaxLength attributes cap their lengths. The dictionary-typed
 * Extra, Before and After properties start empty and hold values beyond the typed properties.
 */
using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

public sealed class Operator
{
    /// <summary>
    /// The Id is generated at construction, so every new instance already has a distinct key;
    /// assigning Id replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }

    [MaxLength(32)]
    public string Callsign { get; set; } = "";

    [MaxLength(160)]
    public string Name { get; set; } = "";

    [MaxLength(16)]
    public string LicenseClass { get; set; } = "";

    /// <summary>
    /// Both bounds are optional, date-only values with no time or zone. Nothing here checks that
    /// ValidFrom falls before ValidTo.
    /// </summary>
    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
}

public sealed class StationCallsign
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }

    [MaxLength(32)]
    public string Callsign { get; set; } = "";

    public string Notes { get; set; } = "";

    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
}

public sealed class StationLocation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }

    [MaxLength(80)]
    public string Name { get; set; } = "";

    [MaxLength(8)]
    public string State { get; set; } = "";

    [MaxLength(64)]
    public string Cnty { get; set; } = "";

    [MaxLength(12)]
    public string Gridsquare { get; set; } = "";

    /// <summary>
    /// The list starts empty, never null, so callers can add grids without creating it first.
    /// </summary>
    public List<string> VuccGrids { get; set; } = new();

    [MaxLength(16)]
    public string Iota { get; set; } = "";

    /// <summary>
    /// These are nullable so that an unknown value stays distinct from zero.
    /// </summary>
    public int? Dxcc { get; set; }
    public int? CqZone { get; set; }
    public int? ItuZone { get; set; }
    public double? AltitudeM { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }

    [MaxLength(80)]
    public string TqslLocationName { get; set; } = "";

    public Dictionary<string, object> Extra { get; set; } = new();
}

public sealed class Logbook
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }

    [MaxLength(80)]
    public string Name { get; set; } = "";

    /// <summary>
    /// When no kind is given, this defaults to "general" rather than empty.
    /// </summary>
    [MaxLength(32)]
    public string Kind { get; set; } = "general";

    /// <summary>
    /// These are bare optional ids with no navigation property beside them, so they are not linked
    /// to loaded objects.
    /// </summary>
    public Guid? StationCallsignId { get; set; }
    public Guid? DefaultLocationId { get; set; }

    public string Notes { get; set; } = "";

    /// <summary>
    /// The null! initializer lets this non-nullable reference compile without a value. It holds
    /// null until something assigns it.
    /// </summary>
    public Organization Organization { get; set; } = null!;
}

public sealed class ImportBatch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }

    [MaxLength(32)]
    public string Source { get; set; } = "";   // adif | cabrillo | lotw | eqsl

    [MaxLength(255)]
    public string Filename { get; set; } = "";

    /// <summary>
    /// The counters start at zero and nothing in this class increments them.
    /// </summary>
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public Dictionary<string, object> Extra { get; set; } = new();
}

public sealed class SyncCursor
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }

    [MaxLength(32)]
    public string Channel { get; set; } = "";   // lotw_download | lotw_upload | eqsl_*

    [MaxLength(80)]
    public string CursorValue { get; set; } = "";

    public Dictionary<string, object> Extra { get; set; } = new();
    /// <summary>
    /// This is set once at construction; the class does not refresh it when CursorValue changes.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// This is nullable so that an entry can be recorded with no user attached.
    /// </summary>
    public Guid? UserId { get; set; }

    [MaxLength(32)]
    public string Action { get; set; } = "";

    [MaxLength(64)]
    public string EntityType { get; set; } = "";

    [MaxLength(64)]
    public string EntityId { get; set; } = "";

    public Dictionary<string, object> Before { get; set; } = new();
    public Dictionary<string, object> After { get; set; } = new();

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
