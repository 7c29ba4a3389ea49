/*
 * Holds the Deck map's view state and converts between view pixels, geographic coordinates and
 * basemap tiles. X and Y give the view centre in normalized Mercator units from 0 to 1, and
 * WorldPx gives the pixel width of the whole world, which is the zoom. FitWidth, Resize, PanPixels
 * and ZoomAt each end in ClampTo, which bounds the zoom, wraps X and keeps Y inside the world.
 * Project and Inverse map points through MapProjection, while TileZoom, TileScreen and
 * VisibleTiles choose basemap tiles and place them on screen.
 */
namespace HamCommandCenter.Core;

/// <summary>
/// Deck slippy-map camera in normalized Mercator world space. X wraps; Y is clamped.
/// </summary>
public sealed class MapCamera
{
    /// <summary>
    /// A centre of (.5, .5) is longitude 0 on the equator, because Mercator y is .5 at latitude 0.
    /// </summary>
    public double X { get; private set; } = .5;
    public double Y { get; private set; } = .5;
    public double WorldPx { get; private set; } = 800;

    public void FitWidth(double viewWidth, double viewHeight)
    {
        // A width of one view shows exactly one world across the screen.
        WorldPx = Math.Max(64, viewWidth);
        X = .5; Y = .5;
        ClampTo(viewWidth, viewHeight);
    }

    /// <summary>With preserveZoom, scales the world with the width change; otherwise fits width.</summary>
    public void Resize(double oldViewWidth, double oldViewHeight, double viewWidth, double viewHeight, bool preserveZoom)
    {
        // A view under 2 px is ignored so the ratios below never divide by a near-zero width.
        if (viewWidth < 2 || viewHeight < 2) return;
        if (!preserveZoom || oldViewWidth < 2 || oldViewHeight < 2)
        {
            FitWidth(viewWidth, viewHeight);
            return;
        }
        // For example, widening from 800 to 1000 px gives s = 1.25, so WorldPx goes from 800 to
        // 1000 and the same span of the world stays visible.
        var s = viewWidth / oldViewWidth;
        if (double.IsFinite(s) && s > 0) WorldPx *= s;
        ClampTo(viewWidth, viewHeight);
    }

    public void PanPixels(double dx, double dy, double viewW, double viewH)
    {
        if (WorldPx < 1) return;
        // A positive dx moves the centre west, so the map follows the pointer.
        X -= dx / WorldPx;
        Y -= dy / WorldPx;
        ClampTo(viewW, viewH);
    }

    public void ZoomAt(double viewX, double viewY, double viewW, double viewH, double factor)
    {
        if (factor <= 0 || viewW < 2 || viewH < 2) return;
        // The point under the cursor is read before rescaling, and the centre is then solved so
        // that point stays put. For example, with a cursor 200 px right of centre and WorldPx
        // going from 800 to 1600, X becomes mx − 0.125.
        var (lon, lat) = Inverse(viewX, viewY, viewW, viewH);
        WorldPx = Math.Clamp(WorldPx * factor, Math.Max(64, viewW * .25), viewW * 64);
        var (mx, my) = MapProjection.Mercator(lon, lat);
        X = mx - (viewX - viewW / 2) / WorldPx;
        Y = my - (viewY - viewH / 2) / WorldPx;
        ClampTo(viewW, viewH);
    }

    public (double x, double y) Project(double lon, double lat, double viewW, double viewH)
    {
        var (mx, my) = MapProjection.Mercator(lon, lat);
        var dx = mx - X;
        // Keeping dx within ±.5 draws a point on the world copy nearest the centre, across the
        // antimeridian if needed.
        if (dx > .5) dx -= 1; if (dx < -.5) dx += 1;
        var sx = viewW / 2 + dx * WorldPx;
        var sy = viewH / 2 + (my - Y) * WorldPx;
        return (sx, sy);
    }

    public (double lon, double lat) Inverse(double px, double py, double viewW, double viewH)
    {
        var mx = X + (px - viewW / 2) / WorldPx;
        var my = Y + (py - viewH / 2) / WorldPx;
        // Y is clamped rather than wrapped, so a pixel above the map yields the Mercator limit
        // latitude.
        mx -= Math.Floor(mx);
        my = Math.Clamp(my, 0, 1);
        return MapProjection.InverseMercator(mx, my);
    }

    /// <summary>Integer tile zoom for the basemap: 0 while the world is narrower than
    /// one 256 px tile, otherwise the rounded log2 of the world width in tiles, capped at 8.</summary>
    public int TileZoom()
    {
        if (WorldPx < 256) return 0;
        // For example, WorldPx 1024 gives log2(4) = 2, so z = 2, and WorldPx 1400 gives 2.45,
        // which also rounds to z = 2.
        var raw = (int)Math.Round(Math.Log(WorldPx / 256, 2));
        return Math.Clamp(raw, 0, 8);
    }

    /// <summary>Screen rect for one tile at zoom z: (x, y, sizePx) in view space.</summary>
    public (double x, double y, double size) TileScreen(int z, int ix, int iy, double viewW, double viewH)
    {
        var n = MapTiles.WorldCount(z);
        var size = WorldPx / n;
        var sx = viewW / 2 + ((double)ix / n - X) * WorldPx;
        var sy = viewH / 2 + ((double)iy / n - Y) * WorldPx;
        return (sx, sy, size);
    }

    public List<MapTile> VisibleTiles(double viewW, double viewH)
    {
        var z = TileZoom();
        var n = MapTiles.WorldCount(z);
        var outList = new List<MapTile>();
        if (WorldPx < 1 || n < 1) return outList;

        // These view edges are in world units and may fall below 0 or above 1 near the
        // antimeridian.
        var left = X - viewW / 2 / WorldPx;
        var top = Y - viewH / 2 / WorldPx;
        var right = X + viewW / 2 / WorldPx;
        var bottom = Y + viewH / 2 / WorldPx;

        // One extra tile on each side acts as a margin. Columns may run past 0..n−1 and are
        // wrapped below, while rows are clamped because Y does not wrap.
        var tx0 = (int)Math.Floor(left * n) - 1;
        var tx1 = (int)Math.Floor(right * n) + 1;
        var ty0 = Math.Clamp((int)Math.Floor(top * n) - 1, 0, n - 1);
        var ty1 = Math.Clamp((int)Math.Floor(bottom * n) + 1, 0, n - 1);

        for (var tx = tx0; tx <= tx1; tx++)
        {
            // This is a positive modulo: with n = 4, tx = −1 becomes column 3.
            var ix = ((tx % n) + n) % n;
            for (var ty = ty0; ty <= ty1; ty++)
            {
                outList.Add(new MapTile(z, ix, ty));
                // Stopping at 96 tiles bounds the work done per call.
                if (outList.Count >= 96) return outList;
            }
        }
        return outList;
    }

    private void ClampTo(double viewW, double viewH)
    {
        if (viewW < 2 || viewH < 2) return;
        WorldPx = Math.Clamp(WorldPx, Math.Max(64, viewW * .25), viewW * 64);
        X -= Math.Floor(X);
        // With viewH 600 and WorldPx 800, halfVertical is .375, so Y is kept in [.375, .625]. A
        // view taller than the world pins Y at .5.
        var halfVertical = viewH / 2 / WorldPx;
        var lo = Math.Min(.5, halfVertical);
        var hi = Math.Max(.5, 1 - halfVertical);
        if (lo > hi) Y = .5; else Y = Math.Clamp(Y, lo, hi);
    }
}
