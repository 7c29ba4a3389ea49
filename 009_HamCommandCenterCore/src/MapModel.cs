namespace HamCommandCenter.Core;

/// <summary>The station map's derived geometry — pure topology on a great-circle
/// track (no UI, no engine).</summary>
public static class MapModel
{
    /// <summary>The two great-circle paths from the station to the DX, short path and
    /// long path, each as [lon, lat] points; both empty without a station position.</summary>
    public static (IReadOnlyList<object> Path, IReadOnlyList<object> LongChart) Paths(
        PropagationService prop, LatLon? rx)
    {
        // Without a station position both paths are empty arrays, never null.
        if (rx is not { } mine)
            return (Array.Empty<object>(), Array.Empty<object>());
        // Points are boxed as [lon, lat] double arrays to match the GeoJSON-style order used
        // elsewhere.
        var path = prop.ShortPath(mine)
            .Select(p => (object)new[] { p.Lon, p.Lat }).ToList();
        var longChart = prop.LongPathArc(mine)
            .Select(p => (object)new[] { p.Lon, p.Lat }).ToList();
        return (path, longChart);
    }
}
