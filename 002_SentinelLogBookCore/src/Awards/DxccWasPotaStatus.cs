using System.Collections.Generic;

namespace SentinelLogBook.Core.Awards;

/// <summary>DXCC roll-up for status queries. <see cref="Scope"/> labels the filter.</summary>
public sealed record DxccStatusResult(
    string Scope, int? Year, string Mode, string Band,
    int Worked, int ConfirmedAny, int ConfirmedLotw, int DeletedWorked, int CurrentEntities,
    bool HonorRoll, bool HonorRollNumberOne, int Needed,
    IReadOnlyList<DxccEntityHit> Entities);

/// <summary>WAS progress with worked and confirmed counts per state.</summary>
public sealed record WasStatusResult(
    string Mode, int Worked, int ConfirmedAny, int ConfirmedLotw,
    bool Complete, IReadOnlyList<AwardSlotResult> States);

/// <summary>POTA progress: hunter and activator parks, park-to-park count and confirmed hunter parks.</summary>
public sealed record PotaStatusResult(
    int HunterParks, int ActivatorParks, int P2P, int ConfirmedHunter,
    bool Complete, IReadOnlyList<AwardSlotResult> Parks);

/// <summary>One leg of a combined view, with its count, target and whether it is complete.</summary>
public sealed record CompositeLeg(string Name, int Count, int Target, bool Complete);
