/*
 * Reference shapes for resolving callsigns to DXCC entities: the entity list keyed by its integer
 * ADIF code, plus per-callsign exception rows and prefix rows. Each exception and prefix row
 * repeats the entity's ADIF code, continent, CQ and ITU zones and optional coordinates. Their
 * optional StartUtc/EndUtc bounds and a Source tag, defaulting to "clublog" and "cty"
 * respectively, let rows from different feeds sit side by side.
 */
using System.ComponentModel.DataAnnotations;

namespace SentinelLogBook.Data.Entities;

public sealed class DxccEntity
{
    /// <summary>
    /// Unlike the other rows here, DxccEntity carries no Guid Id, so this code is the field that
    /// tells one entity from another.
    /// </summary>
    public int Adif { get; set; }                    // ADIF DXCC entity code
    [MaxLength(80)] public string Name { get; set; } = "";
    [MaxLength(16)] public string Prefix { get; set; } = "";
    [MaxLength(4)] public string Cont { get; set; } = "";
    public int? Cqz { get; set; }
    public int? Ituz { get; set; }
    /// <summary>
    /// Validity bounds here are date-only, while the Cty rows use DateTimeOffset. Status defaults
    /// to "current" and sits alongside a separate Deleted flag.
    /// </summary>
    public DateOnly? ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }
    [MaxLength(16)] public string Status { get; set; } = "current";
    public bool Deleted { get; set; }
}

public sealed class CtyException
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(32)] public string Callsign { get; set; } = "";
    /// <summary>Entity name as seen in the source feed.</summary>
    [MaxLength(80)] public string Entity { get; set; } = "";
    public int Adif { get; set; }
    [MaxLength(4)] public string Cont { get; set; } = "";
    public int? Cqz { get; set; }
    public int? Ituz { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public DateTimeOffset? StartUtc { get; set; }
    public DateTimeOffset? EndUtc { get; set; }
    [MaxLength(16)] public string Source { get; set; } = "clublog";
}

public sealed class CtyPrefix
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [MaxLength(16)] public string Prefix { get; set; } = "";
    /// <summary>Entity name as seen in the source feed — same as
    /// <see cref="CtyException.Entity"/>.</summary>
    [MaxLength(80)] public string Entity { get; set; } = "";
    public int Adif { get; set; }
    [MaxLength(4)] public string Cont { get; set; } = "";
    public int? Cqz { get; set; }
    public int? Ituz { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public DateTimeOffset? StartUtc { get; set; }
    public DateTimeOffset? EndUtc { get; set; }
    [MaxLength(16)] public string Source { get; set; } = "cty";
}
