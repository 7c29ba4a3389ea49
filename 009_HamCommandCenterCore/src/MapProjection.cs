/*
 * Converts longitude and latitude in degrees to and from unit-square coordinates for
 * equirectangular, Web-Mercator and azimuthal equidistant maps. Forward Mercator and
 * equirectangular wrap longitude into [0, 1). The inverses return longitude wrapped into [−180,
 * 180) through WrapLon. The azimuthal pair works around a caller-given centre and places the whole
 * globe within the circle inscribed in the square.
 */
namespace HamCommandCenter.Core;

/// <summary>
/// Pure map projection math for the Deck. No UI calls.
/// Screen Y is top-down (0 = north at top).
/// </summary>
public static class MapProjection
{
    /// <summary>
    /// This is the latitude at which Mercator y reaches 0 or 1, which makes the world square.
    /// </summary>
    public const double MercatorLimit = 85.05112878;

    /// <summary>Equirectangular: longitude and latitude mapped linearly to 0..1.</summary>
    public static (double x, double y) Equirectangular(double lon, double lat)
    {
        var x = NormLon(lon);
        // Latitude 90 maps to 0 and −90 maps to 1.
        var y = (90 - ClampLat(lat)) / 180;
        return (x, y);
    }

    /// <summary>Web-Mercator – wrap-friendly pan; latitude clamped near the poles.</summary>
    public static (double x, double y) Mercator(double lon, double lat)
    {
        lat = Math.Clamp(lat, -MercatorLimit, MercatorLimit);
        var phi = lat * Math.PI / 180;
        // Latitude 0 gives log(1) = 0, so y = .5, and latitudes near the limit approach 0 or 1.
        var y = .5 - Math.Log((1 + Math.Sin(phi)) / (1 - Math.Sin(phi))) / (4 * Math.PI);
        return (NormLon(lon), y);
    }

    /// <summary>Azimuthal equidistant, centered on (lon0, lat0).</summary>
    public static (double x, double y) Azimuthal(double lon, double lat, double lon0, double lat0)
    {
        var phi = lat * Math.PI / 180;
        var lam = lon * Math.PI / 180;
        var phi0 = lat0 * Math.PI / 180;
        var lam0 = lon0 * Math.PI / 180;
        var cosC = Math.Sin(phi0) * Math.Sin(phi) + Math.Cos(phi0) * Math.Cos(phi) * Math.Cos(lam - lam0);
        var c = Math.Acos(Math.Clamp(cosC, -1, 1));
        // The factor c / sin c makes screen distance equal to angular distance. At the centre its
        // limit is 1, which avoids computing 0/0.
        var k = c < 1e-8 ? 1.0 : c / Math.Sin(c);
        var fx = k * Math.Cos(phi) * Math.Sin(lam - lam0);
        var fy = k * (Math.Cos(phi0) * Math.Sin(phi) - Math.Sin(phi0) * Math.Cos(phi) * Math.Cos(lam - lam0));
        // Dividing by 2π puts the antipode, at c = π, .5 from the centre, on the square's edge.
        var x = .5 + fx / (2 * Math.PI);
        var y = .5 - fy / (2 * Math.PI);
        return (x, y);
    }

    public static (double lon, double lat) InverseMercator(double x, double y)
    {
        var lon = x * 360 - 180;
        var n = Math.PI * (1 - 2 * y);
        // This is the inverse Gudermannian: y = .5 gives n = 0 and latitude 0.
        var lat = (2 * Math.Atan(Math.Exp(n)) - Math.PI / 2) * 180 / Math.PI;
        return (WrapLon(lon), lat);
    }

    public static (double lon, double lat) InverseAzimuthal(double x, double y, double lon0, double lat0)
    {
        var phi0 = lat0 * Math.PI / 180;
        var lam0 = lon0 * Math.PI / 180;
        var fx = (x - .5) * 2 * Math.PI;
        var fy = (.5 - y) * 2 * Math.PI;
        var rho = Math.Sqrt(fx * fx + fy * fy);
        // The centre maps to itself, which avoids dividing by rho.
        if (rho < 1e-9) return (WrapLon(lon0), lat0);
        // Points beyond the inscribed circle are treated as the antipode.
        var c = Math.Min(rho, Math.PI);
        var sin = Math.Sin(c);
        var cos = Math.Cos(c);
        var lat = Math.Asin(Math.Clamp(cos * Math.Sin(phi0) + (fy * sin * Math.Cos(phi0)) / rho, -1, 1));
        var lon = lam0 + Math.Atan2(fx * sin, rho * Math.Cos(phi0) * cos - fy * Math.Sin(phi0) * sin);
        return (WrapLon(lon * 180 / Math.PI), lat * 180 / Math.PI);
    }

    private static double NormLon(double lon)
    {
        // Both −180 and 180 map to 0 after the floor.
        var x = (lon + 180) / 360;
        return x - Math.Floor(x);
    }

    private static double WrapLon(double lon)
    {
        // C# % keeps the dividend's sign, so negatives need the extra step: −190 gives −10, then
        // 350, then 170.
        lon = (lon + 180) % 360;
        if (lon < 0) lon += 360;
        return lon - 180;
    }

    private static double ClampLat(double lat) => Math.Clamp(lat, -90, 90);
}
