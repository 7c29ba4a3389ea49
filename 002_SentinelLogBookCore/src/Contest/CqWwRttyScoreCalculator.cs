/*
 * Defines the records for CQ WW RTTY scoring: one row per contact going in and one totals summary
 * coming out.
 */
namespace SentinelLogBook.Core.Contest;

/// <summary>
/// Continent, DXCC, received zone and QTH are nullable, so a contact may lack any of them.
/// </summary>
public sealed record CqWwRttyScoreQso(
    string Call,
    string Band,
    string StationCall,
    string? Continent,
    int? Dxcc,
    string? ReceivedZone,
    string? ReceivedQth,
    bool XQso);

public sealed record CqWwRttyScoreResult(
    int ClaimedScore,
    int Qsos,
    int QsoPoints,
    int Zones,
    int Countries,
    int WveQths,
    int Multipliers,
    int Dupes,
    string Note);
