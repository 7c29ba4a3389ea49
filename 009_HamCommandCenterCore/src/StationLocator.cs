/*
 * Parses and encodes Maidenhead locators, and computes distance and bearings between two points.
 * TryParse reads the locator in character pairs, narrowing a longitude/latitude cell with each
 * pair, and returns the cell's centre. From runs the same subdivision in reverse. The string
 * overload of Between parses both locators and rejects identical centres. It then pairs the
 * Vincenty result from Wgs84 with the spherical IaruKm figure in one Path. Every member is static
 * and no state is shared.
 */
namespace HamCommandCenter.Core;

/// <summary>
/// StationLocator — Maidenhead locator math. Distance and azimuth are WGS-84 ellipsoidal
/// via Vincenty's inverse, with the spherical IARU figure alongside.
/// </summary>
public static class StationLocator
{
    public static bool IsValid(string? locator) => TryParse(locator, out _);

    public static bool TryParse(string? locator, out Point point)
    {
        point = default;
        var s = (locator ?? "").Trim().ToUpperInvariant();
        // Only even lengths from 2 to 10 are accepted, one to five character pairs, so an
        // odd-length or empty locator fails.
        if (s.Length is < 2 or > 10 || s.Length % 2 != 0) return false;

        double lon = -180, lat = -90, lonDiv = 360, latDiv = 180;
        for (int i = 0; i < s.Length / 2; i++)
        {
            bool letter = i % 2 == 0;
            // The first pair is letters A–R (18 cells), odd-numbered pairs are digits 0–9, and
            // later even pairs are letters A–X (24). For "JN": lonDiv becomes 20 and latDiv 10,
            // J=9 gives lon 0, and N=13 gives lat 40.
            int mod = i == 0 ? 18 : (letter ? 24 : 10);
            char c0 = s[i * 2], c1 = s[i * 2 + 1];
            int lonIdx, latIdx;
            if (letter) { lonIdx = c0 - 'A'; latIdx = c1 - 'A'; }
            else        { lonIdx = c0 - '0'; latIdx = c1 - '0'; }
            // Any character outside its pair's range rejects the locator. Lower case was already
            // folded to upper case above.
            if (lonIdx < 0 || lonIdx >= mod || latIdx < 0 || latIdx >= mod) return false;
            lonDiv /= mod; latDiv /= mod;
            lon += lonIdx * lonDiv;
            lat += latIdx * latDiv;
        }
        // The cell centre is returned, not its corner. "JN" yields (45, 10).
        point = new Point(lat + latDiv / 2, lon + lonDiv / 2);
        return true;
    }

    /// <summary>Encode a point to a 6-char (default) Maidenhead locator, e.g. DM79XJ.</summary>
    public static string From(Point p, int length = 6)
    {
        // Any other length is silently replaced by 6.
        if (length is not (2 or 4 or 6 or 8 or 10)) length = 6;

        // The upper clamps stay just below 180 and 90, so a point on the antimeridian or the north
        // pole falls into the last cell instead of index 18.
        double lon = Math.Clamp(p.Lon, -180, 179.999999999) + 180;
        double lat = Math.Clamp(p.Lat, -90, 89.999999999) + 90;
        double lonDiv = 360, latDiv = 180;
        var sb = new char[length];

        for (int i = 0; i < length / 2; i++)
        {
            bool letter = i % 2 == 0;
            int mod = i == 0 ? 18 : (letter ? 24 : 10);
            lonDiv /= mod; latDiv /= mod;
            // Math.Min keeps floating-point rounding from producing an index equal to mod.
            int lonIdx = Math.Min(mod - 1, (int)(lon / lonDiv));
            int latIdx = Math.Min(mod - 1, (int)(lat / latDiv));
            lon -= lonIdx * lonDiv;
            lat -= latIdx * latDiv;
            sb[i * 2]     = (char)((letter ? 'A' : '0') + lonIdx);
            sb[i * 2 + 1] = (char)((letter ? 'A' : '0') + latIdx);
        }
        return new string(sb);
    }

    /// <summary>Distance + initial bearing (and back); null for an invalid or identical pair.</summary>
    public static Path? Between(string? from, string? to)
    {
        if (!TryParse(from, out var a) || !TryParse(to, out var b)) return null;
        double dLat = Math.Abs(a.Lat - b.Lat), dLon = Math.Abs(a.Lon - b.Lon);
        // Centres closer than 1e-12 degrees in both axes return null before any distance is
        // computed.
        if (dLat < 1e-12 && dLon < 1e-12) return null;
        return Between(a, b);
    }

    public static Path Between(Point a, Point b)
    {
        var (km, azFwd, azBack) = Wgs84(a, b);
        return new Path(km, IaruKm(a, b), azFwd, azBack);
    }

    /// <summary>IARU km = floor(111.2 · great-circle arc in degrees) + 1.</summary>
    public static int IaruKm(Point a, Point b)
    {
        double aLat = Rad(a.Lat), bLat = Rad(b.Lat);
        double arc = Math.Acos(Math.Clamp(
            Math.Sin(aLat) * Math.Sin(bLat) + Math.Cos(aLat) * Math.Cos(bLat) * Math.Cos(Rad(b.Lon - a.Lon)), -1, 1));
        // Example: an arc of exactly 1° gives floor(111.2) + 1 = 112 km.
        return (int)Math.Floor(arc * 180 / Math.PI * 111.2) + 1;
    }

    /// <summary>Oblate-Earth WGS-84 km + bearings; all zero for coincident points, spherical
    /// when the iteration doesn't converge.</summary>
    public static (double Km, double Azimuth, double BackAzimuth) Wgs84(Point p1, Point p2)
    {
        const double f = 1 / 298.257223563, a = 6378137.0, b = 6356752.3142451793;

        double u1 = Math.Atan((1 - f) * Math.Tan(Rad(p1.Lat)));
        double u2 = Math.Atan((1 - f) * Math.Tan(Rad(p2.Lat)));
        double s1 = Math.Sin(u1), c1 = Math.Cos(u1), s2 = Math.Sin(u2), c2 = Math.Cos(u2);

        double lPrev = Rad(p2.Lon - p1.Lon), l = lPrev;
        double sh = 0, chs = 0, sigma = 0, cs2 = 0, cs = 0, sl = 0, cl = 0;
        bool converged = false;
        for (int i = 0; i < 200; i++)
        {
            sl = Math.Sin(l); cl = Math.Cos(l);
            sh = Math.Sqrt(Math.Pow(c2 * sl, 2) + Math.Pow(c1 * s2 - s1 * c2 * cl, 2));
            // A zero sin σ would divide by zero on the next lines, so the method returns zeros
            // instead.
            if (sh == 0) return (0, 0, 0);

            chs = s1 * s2 + c1 * c2 * cl;
            sigma = Math.Atan2(sh, chs);
            double sa = c1 * c2 * sl / sh;
            cs2 = 1 - sa * sa;
            // cos²α is zero for lines along the equator, and this guard avoids dividing by it.
            cs = cs2 == 0 ? 0 : chs - 2 * s1 * s2 / cs2;
            double cu = f / 16 * cs2 * (4 + f * (4 - 3 * cs2));
            double lNext = lPrev + (1 - cu) * f * sa * (sigma + cu * sh * (cs + cu * chs * (-1 + 2 * cs * cs)));

            // The iteration stops once λ changes by less than 1e-12 rad between steps.
            if (Math.Abs(lNext - l) < 1e-12) { l = lNext; converged = true; break; }
            l = lNext;
        }
        // If 200 iterations pass without settling, the spherical result from Sphere is used
        // instead.
        if (!converged) return Sphere(p1, p2); // not finding a solution: spherical instead

        // vincenty's formulae for WGS-84 inverse
        double uu2 = cs2 * (a * a - b * b) / (b * b);
        double k1 = 1 + uu2 / 16384 * (4096 + uu2 * (-768 + uu2 * (320 - 175 * uu2)));
        double k2 = uu2 / 1024 * (256 + uu2 * (-128 + uu2 * (74 - 47 * uu2)));
        double delta = k2 * sh * (cs + k2 / 4 * (chs * (-1 + 2 * cs * cs)
                        - k2 / 6 * cs * (-3 + 4 * sh * sh) * (-3 + 4 * cs * cs)));
        // b is in metres, so dividing by 1000 gives km.
        double km = b * k1 * (sigma - delta) / 1000;
        double az      = Math.Atan2(c2 * Math.Sin(l), c1 * s2 - s1 * c2 * Math.Cos(l));
        // Adding π turns the arrival azimuth into the bearing from p2 back to p1.
        double azBack  = Math.Atan2(c1 * Math.Sin(l), -s1 * c2 + c1 * s2 * Math.Cos(l)) + Math.PI;
        return (km, Norm(az), Norm(azBack));
    }

    // Spherical fallback; mean Earth radius 6371.0088 km.
    private static (double Km, double Azimuth, double BackAzimuth) Sphere(Point p1, Point p2)
    {
        double lat1 = Rad(p1.Lat), lat2 = Rad(p2.Lat), dLon = Rad(p2.Lon - p1.Lon);
        double km = Math.Acos(Math.Clamp(
            Math.Sin(lat1) * Math.Sin(lat2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Cos(dLon), -1, 1)) * 6371.0088;
        double az     = Math.Atan2(Math.Sin(dLon) * Math.Cos(lat2), Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon));
        double azBack = Math.Atan2(Math.Sin(-dLon) * Math.Cos(lat1), Math.Cos(lat2) * Math.Sin(lat1) - Math.Sin(lat2) * Math.Cos(lat1) * Math.Cos(dLon));
        return (km, Norm(az), Norm(azBack));
    }

    private static double Rad(double deg) => deg * Math.PI / 180;

    /// <summary>
    /// Converts radians to degrees in the range [0, 360). For example, −90° becomes 270.
    /// </summary>
    private static double Norm(double rad) { double deg = (rad * 180 / Math.PI) % 360; return deg < 0 ? deg + 360 : deg; }

    /// <summary>The distance as the UI reads it: a whole number of km.</summary>
    public static string KmText(double km) => Math.Round(km).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    public readonly record struct Point(double Lat, double Lon);

    /// <summary>
    /// Km and both bearings come from Wgs84 or its spherical fallback. IaruKm is the separate
    /// whole-number IARU figure.
    /// </summary>
    public readonly record struct Path(double Km, int IaruKm, double AzimuthDeg, double BackAzimuthDeg);
}
