namespace SentinelLogBook.Core.Catalog;

/// <summary>
/// Wiersz z pliku seedowego: jednostka DXCC wraz z flagą
/// <see cref="Deleted"/> (jednostki usunięte z listy też są tu obecne).
/// </summary>
public readonly record struct DxccSeedRow(
    int Adif,
    string Name,
    string? Prefix,
    string? Continent,
    int? CqZone,
    int? ItuZone,
    string Status,
    bool Deleted,
    string? ValidTo);
