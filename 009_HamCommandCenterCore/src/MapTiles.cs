namespace HamCommandCenter.Core;

/// <summary>
/// Slippy-map tile math for the Deck basemap (Web-Mercator pyramid).
/// </summary>
public static class MapTiles
{
    public const int PixelSize = 256;          // tile size in pixels
    public const int MaxZoom = 18;             // absolute top of the Web-Mercator pyramid
    /// <summary>
    /// Far below MaxZoom. ZoomForWorldWidth never asks for more than 8 tiles across.
    /// </summary>
    public const int WorldZoomCap = 3;         // highest level ZoomForWorldWidth returns

    public static string SatelliteBasemapUrl(int z, int x, int y) =>
        $"https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}";

    public static int WorldCount(int z)
    {
        z = Math.Clamp(z, 0, MaxZoom);
        // Clamping stops 1 << z from overflowing or going negative for out-of-range z. Example: z
        // 3 gives 8 tiles per side.
        return 1 << z;
    }

    /// <summary>The integer zoom level whose world fits the given width, floored and
    /// clamped to 0..WorldZoomCap.</summary>
    public static int ZoomForWorldWidth(double widthPx)
    {
        if (widthPx < PixelSize) return 0;
        return Math.Clamp((int)Math.Floor(Math.Log(widthPx / PixelSize, 2)), 0, WorldZoomCap);
    }

    public static MapTile At(double lon, double lat, int z)
    {
        var n = WorldCount(z);
        var (mx, my) = MapProjection.Mercator(lon, lat);
        var ix = (int)Math.Floor(mx * n);
        var iy = (int)Math.Floor(my * n);
        // mx lies in [0, 1), but my reaches 1 at the south limit, so the index is pinned to n - 1.
        if (ix >= n) ix = n - 1;
        if (iy >= n) iy = n - 1;
        if (ix < 0) ix = 0;
        if (iy < 0) iy = 0;
        return new MapTile(Math.Clamp(z, 0, MaxZoom), ix, iy);
    }

    /// <summary>Normalized rect of a slippy tile within the whole world.</summary>
    public static (double u, double v, double w, double h) UnitRect(MapTile tile)
    {
        var n = WorldCount(tile.Z);
        return (tile.X / (double)n, tile.Y / (double)n, 1.0 / n, 1.0 / n);
    }
}

public readonly record struct MapTile(int Z, int X, int Y);
