/*
 * Immutable record of a DXCC entity's prefix, name, continent and coordinates, plus a lookup key.
 */
namespace HamCommandCenter.Core;

public sealed record DxccEntity(
    string Prefix,
    string Name,
    string Continent,
    double Latitude,
    double Longitude)
{
    /// <summary>
    /// EntityKey copies Name unless an object initializer sets it.
    /// </summary>
    public string EntityKey { get; init; } = Name;
}
