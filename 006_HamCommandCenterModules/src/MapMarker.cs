namespace HamCommandCenter.Modules;

/// The slice of geometry a map can draw — a pin, and the way between two
/// points.
public sealed record MapPoint
{
    /// <summary>
    /// Plain doubles; nothing here checks their ranges, so callers keep latitude and longitude
    /// sensible.
    /// </summary>
    public double Lat { get; init; }
    public double Lon { get; init; }

    public string Label { get; init; } = "";
    /// Empty means the map's own.
    public string Color { get; init; } = "";
}

public sealed record MapPath
{
    /// <summary>
    /// Ends use GeoPoint, not MapPoint, so a path carries no per-end label or colour.
    /// </summary>
    public GeoPoint From { get; init; }
    public GeoPoint To { get; init; }

    public string Label { get; init; } = "";
    public string Color { get; init; } = "";
}
