namespace SentinelLogBook.Core.Awards;

/// <summary>Program definition from <c>Awards/catalog/registry.json</c>.</summary>
public sealed record AwardProgramDef(
    string Code,
    string Name,
    string Sponsor,
    string Kind,
    AwardRuleSpec Rules);

/// <summary>A single satisfied or confirmed slot (entity, grid, country, …).</summary>
public sealed record AwardSlotResult(
    string Slot,
    string Level,
    string Call,
    Guid QsoId,
    string Date);

/// <summary>Coverage snapshot for one program.</summary>
public sealed record AwardProgramStatus(
    string Program,
    string Name,
    string Sponsor,
    int Version,
    int Worked,
    int Confirmed,
    int Target,
    bool Complete,
    IReadOnlyList<AwardSlotResult> Slots,
    AwardRuleSpec Rules)
{
    /// <summary>Points sum could not use catalog per-entity values for all slots (inferred or unknown).</summary>
    public bool PointsDegraded { get; init; }

    /// <summary>Human-readable limitation for program views (e.g. continent diversity not tracked).</summary>
    public string? Limitation { get; init; }

    /// <summary>Program requires continent diversity and catalog cannot confirm per-QSO continent values.</summary>
    public bool ContinentDiversityMissing { get; init; }
}

/// <summary>QSO row used for DXCC award matching.</summary>
public sealed record DxccEntityHit(
    int Dxcc,
    string Name,
    string Status,
    bool Deleted,
    string Level,
    Guid QsoId,
    string Call,
    string Date,
    string? Band,
    string? Mode);
