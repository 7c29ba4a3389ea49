namespace SentinelLogBook.Core.Awards;

/// <summary>One DXCC account from a LotW <c>DxccStatus</c> export: the mode
/// credits <c>Mixed</c>/<c>Cw</c>/<c>Phone</c>/<c>Digital</c>/<c>Satellite</c>,
/// the per-band credits, the <paramref name="Challenge"/> count and the
/// <paramref name="FiveBand"/> composite status.</summary>
public sealed record LotwDxccAccount(
    int Mixed,
    int Cw,
    int Phone,
    int Digital,
    int Satellite,
    IReadOnlyDictionary<string, int> Bands,
    int Challenge,
    CompositeAwardStatus? FiveBand);

/// <summary>A composite award's current status — the named legs and whether
/// every leg is complete.</summary>
public sealed record CompositeAwardStatus(
    string Code,
    string Name,
    IReadOnlyList<CompositeLeg> Legs,
    bool Complete);
