/*
 * Reads GeoJSON into a flat list of outer rings of (lon, lat) points, one per polygon, ready for
 * outline drawing. Parse takes either a feature collection or a bare geometry and hands each
 * geometry to AddGeometry. AddGeometry sends a Polygon, or each member of a MultiPolygon, to
 * AddPolygon, which reads only its first ring through ReadRing. Malformed points are skipped one
 * by one, while JSON that cannot be parsed makes Parse throw.
 */
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Pure GeoJSON polygon reader for compact coastline/country-border assets.
/// Coordinates stay [lon,lat] until projection at the edge.
/// </summary>
public static class LandOutline
{
    public static IReadOnlyList<IReadOnlyList<(double lon, double lat)>> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var rings = new List<IReadOnlyList<(double, double)>>();
        var root = doc.RootElement;
        // When a features array exists, only the features' geometries are read and the root itself
        // is never treated as a geometry.
        if (root.TryGetProperty("features", out var feats) && feats.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in feats.EnumerateArray())
                if (f.TryGetProperty("geometry", out var g)) AddGeometry(rings, g);
            return rings;
        }
        // With no features array, the root must itself be a Polygon or MultiPolygon; anything else
        // yields an empty list.
        AddGeometry(rings, root);
        return rings;
    }

    private static void AddGeometry(List<IReadOnlyList<(double, double)>> rings, JsonElement geometry)
    {
        if (!geometry.TryGetProperty("type", out var tEl)) return;
        if (!geometry.TryGetProperty("coordinates", out var coords)) return;
        var type = tEl.GetString();
        // Other geometry types, such as LineString or Point, add nothing.
        if (type == "Polygon")
            AddPolygon(rings, coords);
        else if (type == "MultiPolygon")
            foreach (var poly in coords.EnumerateArray()) AddPolygon(rings, poly);
    }

    private static void AddPolygon(List<IReadOnlyList<(double, double)>> rings, JsonElement coords)
    {
        if (coords.ValueKind != JsonValueKind.Array || coords.GetArrayLength() == 0) return;
        // Only ring 0, the outer boundary, is kept, so holes such as lakes are not outlined.
        var outer = ReadRing(coords[0]);
        // A ring needs at least three usable points to enclose an area; shorter ones are dropped.
        if (outer.Count >= 3) rings.Add(outer);
    }

    private static List<(double lon, double lat)> ReadRing(JsonElement ring)
    {
        var pts = new List<(double, double)>();
        if (ring.ValueKind != JsonValueKind.Array) return pts;
        foreach (var p in ring.EnumerateArray())
        {
            // A point with an extra altitude value still uses its first two numbers, while a short
            // or non-numeric point is skipped without failing the whole ring.
            if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 2) continue;
            if (!p[0].TryGetDouble(out var lon) || !p[1].TryGetDouble(out var lat)) continue;
            pts.Add((lon, lat));
        }
        return pts;
    }
}
