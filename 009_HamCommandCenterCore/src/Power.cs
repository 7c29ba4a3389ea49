using System.IO.Compression;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
///     Station power telemetry: charge, voltage, current, status and source.
///     Percent -1 means unknown.
/// </summary>
public sealed class PowerState
{
    /// <summary>
    /// Any negative value other than -1 is not assigned a meaning here; Valid is kept separately
    /// and is not derived from Percent.
    /// </summary>
    public double Percent { get; set; } = -1.0; // -1 = unknown
    public double Volts { get; set; }
    public double Amps { get; set; }
    public string Status { get; set; } = "";
    public string Source { get; set; } = "";
    public bool Valid { get; set; }
}

/// <summary>
///     Low-precision Moon position (azimuth/elevation) for an observer, and whether
///     two stations see it at the same time. Pure; no IO.
/// </summary>
public static class Moon
{
    public readonly record struct Sky(double AzimuthDeg, double ElevationDeg);

    /// <summary>
    ///     Meeus low-precision geocentric position → topocentric AZ/EL. Accuracy: a few
    ///     tenths of a degree — a beaming aid, not an ephemeris. Pure; no IO.
    /// </summary>
    public static Sky AzEl(LatLon observer, System.DateTimeOffset utc)
    {
        (double ra, double dec) = Equatorial(utc);
        return Horizontal(observer, utc, ra, dec);
    }

    /// <summary>
    /// Any elevation above 0° counts here; refraction and the Moon's radius are not applied.
    /// </summary>
    public static bool Up(LatLon observer, System.DateTimeOffset utc)
        => AzEl(observer, utc).ElevationDeg > 0;

    /// <summary>True when BOTH stations see the Moon above 8°.</summary>
    public static (bool Both, Sky Mine, Sky Dx) CommonWindow(
        LatLon mine, LatLon dx, System.DateTimeOffset utc)
    {
        Sky m = AzEl(mine, utc);
        Sky d = AzEl(dx, utc);
        // Both stations need the Moon above 8°, not merely above the horizon as Up requires, so
        // Both is stricter than calling Up twice.
        return (m.ElevationDeg > 8.0 && d.ElevationDeg > 8.0, m, d);
    }

    /// <summary>Apparent RA (HOURS) / declination, Meeus 47 low-precision terms.</summary>
    private static (double RaHours, double DecDeg) Equatorial(System.DateTimeOffset utc)
    {
        double T = JulianCenturies(utc);
        // Fundamental arguments are reduced to 0..360 before use, because at T of a century the
        // raw linear terms reach hundreds of thousands of degrees and would lose precision inside
        // Sin.
        double Lp = NormalizeDeg(218.3164477 + 481267.88123441 * T);   // mean lon
        double Mm = NormalizeDeg(297.8501921 + 445267.1114034 * T);    // mean elongation
        double Ms = NormalizeDeg(357.5291092 + 35999.0502909 * T);     // Sun anomaly
        double Fm = NormalizeDeg(134.9633964 + 477198.8675055 * T);    // Moon anomaly
        double Om = NormalizeDeg(93.272095 + 483202.0175233 * T);      // arg of latitude

        double lon = Lp
                     + 6.289 * Sin(Fm)
                     + 1.274 * Sin(2 * Mm - Fm)
                     + 0.658 * Sin(2 * Mm)
                     + 0.214 * Sin(2 * Fm)
                     - 0.186 * Sin(Ms)
                     - 0.114 * Sin(2 * Om);
        double lat = 5.128 * Sin(Om)
                     + 0.281 * Sin(Fm + Om)
                     + 0.278 * Sin(Fm - Om)
                     + 0.173 * Sin(2 * Mm - Om);

        double eps = 23.439291 - 0.0130042 * T;
        var L = Geo.ToRadians(lon);
        var B = Geo.ToRadians(lat);
        var e = Geo.ToRadians(eps);
        double dec = System.Math.Asin(System.Math.Sin(B) * System.Math.Cos(e)
                                      + System.Math.Cos(B) * System.Math.Sin(e) * System.Math.Sin(L));
        double raDeg = Geo.ToDegrees(System.Math.Atan2(
                           System.Math.Sin(L) * System.Math.Cos(e) - System.Math.Tan(B) * System.Math.Sin(e),
                           System.Math.Cos(L)));
        // Atan2 returns -180..180, so 360 is added before the modulo; dividing by 15 converts
        // degrees to hours (360° = 24 h), e.g. 90° becomes 6 h.
        return ((raDeg + 360.0) % 360.0 / 15.0, Geo.ToDegrees(dec));
    }

    /// <summary>Equatorial → horizontal for a lat/lon OBSERVER (Meeus 12/13).</summary>
    private static Sky Horizontal(LatLon o, System.DateTimeOffset utc, double raHours, double decDeg)
    {
        double lst = LocalSiderealHours(o.Lon, utc);
        double ha = Geo.ToRadians((lst - raHours) * 15.0);
        var deg = Geo.ToRadians(decDeg);
        var lat = Geo.ToRadians(o.Lat);
        // The sine is clamped to -1..1 so that rounding just past 1 cannot make Asin return NaN.
        double el = Geo.ToDegrees(System.Math.Asin(
                        System.Math.Clamp(System.Math.Sin(lat) * System.Math.Sin(deg)
                                          + System.Math.Cos(lat) * System.Math.Cos(deg) * System.Math.Cos(ha), -1.0, 1.0)));
        double az = Geo.ToDegrees(System.Math.Atan2(
                        System.Math.Sin(ha),
                        System.Math.Cos(ha) * System.Math.Sin(lat) - System.Math.Tan(deg) * System.Math.Cos(lat)));
        // Atan2 here measures azimuth from the south; adding 180 makes it count from the north,
        // e.g. 0 from south becomes 180 from north.
        return new Sky((az + 180.0) % 360.0, el);
    }

    /// <summary>GMST (degrees→hours) + observer longitude (east positive).</summary>
    private static double LocalSiderealHours(double lon, System.DateTimeOffset utc)
    {
        double T = JulianCenturies(utc);
        // Days are counted from epoch 2451545.0 (2000-01-01 12:00 UT); the sidereal angle advances
        // about 360.9856° per day.
        double gmst = 280.46061837 + 360.98564736629 * (JulianDay(utc) - 2451545.0)
                      + 0.000387933 * T * T;
        // Longitude is added with east positive, so a west longitude must be passed as negative.
        return NormalizeDeg(gmst + lon) / 15.0;
    }

    private static double JulianDay(System.DateTimeOffset utc)
    {
        System.DateTime u = utc.UtcDateTime;
        int y = u.Year;
        int month = u.Month;
        // Milliseconds are dropped, so the day fraction has a resolution of one second.
        double day = u.Day + (u.Hour + u.Minute / 60.0 + u.Second / 3600.0) / 24.0;
        // January and February count as months 13 and 14 of the year before, so the leap day falls
        // at the end of the counted year.
        if (month <= 2)
        {
            y -= 1;
            month += 12;
        }

        // b is the Gregorian calendar correction, e.g. for 2000 a=20 and b=2-20+5=-13.
        int a = y / 100;
        int b = 2 - a + a / 4;
        return (int)(365.25 * (y + 4716)) + (int)(30.6001 * (month + 1)) + day + b - 1524.5;
    }

    private static double JulianCenturies(System.DateTimeOffset utc)
        => (JulianDay(utc) - 2451545.0) / 36525.0;

    private static double Sin(double deg) => System.Math.Sin(Geo.ToRadians(deg));

    private static double NormalizeDeg(double d)
    {
        d %= 360.0;
        return d < 0 ? d + 360.0 : d;
    }
}
