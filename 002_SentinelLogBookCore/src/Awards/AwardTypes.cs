using System;
using System.Collections.Generic;

namespace SentinelLogBook.Core.Awards;

/// <summary>
/// One award-relevant confirmation, regardless of which LoTW / QRZ /
/// eQSL source produced it. The <see cref="Channel"/> field is free-form
/// so the caller can group sources.
/// </summary>
public sealed record AwardConfirmation(string Channel, string Status);

/// <summary>
/// One thematic-award reference attached to a QSO. <see cref="Program"/> is
/// a stable id like <c>"POTA"</c> / <c>"WWFF"</c> / <c>"SCOTA"</c>;
/// <see cref="Role"/> is the per-side role; <see cref="Ref"/> is the
/// actual reference designator (park code, reserve code, etc.).
/// </summary>
public sealed record AwardProgramRef(string Program, string Role, string Ref);

/// <summary>
/// One log-book row read out of the logbook for award-progress
/// evaluation.
/// </summary>
public sealed record AwardQso(
    Guid Id,
    string Call,
    DateTimeOffset StartUtc,
    string Band,
    string Mode,
    string ModeGroup,
    string Submode,
    double? TxPwrW,
    int? Dxcc,
    string Country,
    bool DeletedEntity,
    string EntityStatus,
    string Continent,
    string State,
    string County,
    IReadOnlyList<string> Grids,
    string Iota,
    string Prefix,
    int? CqZone,
    IReadOnlyList<AwardConfirmation> Confirmations,
    IReadOnlyList<AwardProgramRef> Refs,
    IReadOnlyDictionary<string, string> RawAdif,
    int? OperatorDxcc = null,
    bool ViaSatellite = false);
