/*
 * Maps a Maidenhead grid square to a country code and an admin (state or province) code by testing
 * the grid's center point against a fixed table of latitude/longitude rectangles. TryFromGrid gets
 * the center from Geo.MaidenheadToCenter, scans every box and keeps the smallest-Area box that
 * contains the point. CqZoneOf turns the country/admin codes that TryFromGrid produces into a zone
 * number. IsUnitedStates and IsCanada classify free-text entity names on their own. The class
 * holds no mutable state; Boxes is fixed at static initialization.
 */
namespace HamCommandCenter.Core;

/// <summary>
/// Maidenhead grid -> country/admin via bundled box table. No external lookup needed.
/// </summary>
public static class GridAdmin
{
    /// <summary>
    /// Bounds are in degrees, with Lat0..Lat1 running south to north and Lon0..Lon1 west to east
    /// (west is negative). Area is a hand-set ranking value, not computed from the bounds, and is
    /// used only to choose between overlapping boxes.
    /// </summary>
    private readonly record struct Box(string Country, string Admin,
        double Lat0, double Lat1, double Lon0, double Lon1, double Area)
    {
        /// <summary>
        /// All four edges are inclusive, so a point on a shared border matches both neighbours.
        /// Every box in the table has Lon0 &lt; Lon1, so a plain range test works; a box crossing
        /// ±180° would need a wrapped test.
        /// </summary>
        public bool Contains(double lat, double lon) =>
            lat >= Lat0 && lat <= Lat1 && lon >= Lon0 && lon <= Lon1;
    }

    // US: whole-state boxes (west -> east). Deliberately coarse.
    private static readonly Box[] Boxes =
    [
        new("US", "HI", 18.8, 22.4, -160.4, -154.7, 8),
        new("US", "AK", 51.2, 71.6, -179.2, -129.9, 400),
        new("US", "FL", 24.4, 31.1, -87.7, -79.9, 40),
        new("US", "ME", 43.0, 47.5, -71.2, -66.8, 22),
        new("US", "WA", 45.5, 49.1, -124.9, -116.9, 28),
        new("US", "OR", 41.9, 46.3, -124.7, -116.4, 32),
        new("US", "CA", 32.5, 42.1, -124.5, -114.1, 70),
        new("US", "AZ", 31.3, 37.1, -114.9, -109.0, 28),
        new("US", "NV", 35.0, 42.1, -120.1, -114.0, 32),
        new("US", "ID", 41.9, 49.1, -117.3, -111.0, 28),
        new("US", "MT", 44.3, 49.1, -116.1, -104.0, 40),
        new("US", "WY", 40.9, 45.1, -111.1, -104.0, 22),
        new("US", "UT", 36.9, 42.1, -114.1, -109.0, 20),
        new("US", "CO", 36.9, 41.1, -109.1, -102.0, 24),
        new("US", "NM", 31.3, 37.1, -109.1, -103.0, 26),
        new("US", "TX", 25.8, 36.6, -106.7, -93.4, 90),
        new("US", "OK", 33.6, 37.1, -103.1, -94.4, 18),
        new("US", "KS", 36.9, 40.1, -102.1, -94.6, 18),
        new("US", "NE", 39.9, 43.1, -104.1, -95.3, 20),
        new("US", "SD", 42.4, 46.0, -104.1, -96.4, 20),
        new("US", "ND", 45.9, 49.1, -104.1, -96.5, 18),
        new("US", "MN", 43.4, 49.4, -97.3, -89.4, 28),
        new("US", "IA", 40.3, 43.6, -96.7, -90.1, 16),
        new("US", "MO", 35.9, 40.7, -95.8, -89.1, 22),
        new("US", "AR", 33.0, 36.6, -94.7, -89.6, 14),
        new("US", "LA", 28.9, 33.1, -94.1, -88.8, 16),
        new("US", "MS", 30.1, 35.1, -91.7, -88.1, 14),
        new("US", "AL", 30.1, 35.1, -88.5, -84.8, 14),
        new("US", "GA", 30.3, 35.1, -85.7, -80.7, 20),
        new("US", "SC", 32.0, 35.3, -83.4, -78.5, 12),
        new("US", "NC", 33.7, 36.7, -84.4, -75.4, 18),
        new("US", "TN", 34.9, 36.7, -90.4, -81.6, 12),
        new("US", "KY", 36.4, 39.2, -89.6, -81.9, 14),
        new("US", "VA", 36.5, 39.5, -83.7, -75.2, 16),
        new("US", "WV", 37.1, 40.7, -82.7, -77.7, 12),
        new("US", "OH", 38.3, 42.0, -84.9, -80.5, 14),
        new("US", "IN", 37.7, 41.8, -88.1, -84.7, 14),
        new("US", "IL", 36.9, 42.6, -91.6, -87.0, 20),
        new("US", "WI", 42.4, 47.2, -92.9, -86.7, 20),
        new("US", "MI", 41.6, 48.3, -90.5, -82.1, 28),
        new("US", "PA", 39.7, 42.3, -80.6, -74.7, 16),
        new("US", "NY", 40.4, 45.1, -79.8, -71.8, 24),
        new("US", "NJ", 38.8, 41.4, -75.6, -73.8, 6),
        new("US", "DE", 38.4, 39.9, -75.8, -75.0, 2),
        new("US", "MD", 37.8, 39.8, -79.5, -75.0, 8),
        new("US", "DC", 38.79, 39.01, -77.13, -76.90, 0.2),
        new("US", "CT", 40.9, 42.1, -73.8, -71.8, 4),
        new("US", "RI", 41.1, 42.1, -71.9, -71.1, 1.2),
        new("US", "MA", 41.2, 42.9, -73.6, -69.9, 8),
        new("US", "VT", 42.7, 45.1, -73.5, -71.4, 8),
        new("US", "NH", 42.7, 45.4, -72.6, -70.6, 8),
        // Canada provinces/territories: whole-province boxes (west -> east). Deliberately
        // coarse, mirroring the US table.
        new("VE", "BC", 48.2, 60.1, -139.1, -114.0, 90),
        new("VE", "YT", 60.0, 69.7, -141.1, -123.8, 50),
        new("VE", "NT", 60.0, 78.8, -136.5, -102.0, 180),
        new("VE", "NU", 51.5, 83.2, -120.1, -61.0, 280),
        new("VE", "AB", 48.9, 60.1, -120.1, -110.0, 40),
        new("VE", "SK", 48.9, 60.1, -110.1, -101.3, 36),
        new("VE", "MB", 48.9, 60.1, -102.1, -88.9, 40),
        new("VE", "ON", 41.6, 56.9, -95.2, -74.3, 90),
        new("VE", "QC", 44.9, 62.7, -79.8, -57.1, 90),
        new("VE", "NB", 44.5, 48.2, -69.1, -63.6, 10),
        new("VE", "NS", 43.3, 47.1, -66.5, -59.6, 10),
        new("VE", "PE", 45.8, 47.2, -64.5, -61.9, 2),
        new("VE", "NL", 46.5, 60.5, -67.9, -52.5, 50),
    ];

    /// <summary>Country + admin for a maidenhead grid via the bundled box table. Empty
    /// out-params and false when the grid is unparseable or inside no box.</summary>
    public static bool TryFromGrid(string? grid, out string country, out string admin)
    {
        // Both out-params are set before any return, so callers get empty strings rather than
        // unassigned values on failure.
        country = "";
        admin = "";
        // A null grid becomes "" before conversion, and a null center is treated as an unparseable
        // grid.
        var c = Geo.MaidenheadToCenter(grid ?? "");
        if (c is null)
            return false;
        Box? pick = null;
        // The boxes overlap heavily, and a point may match several. For example, 38.9, -77.0 lies
        // inside MD (Area 8), VA (16) and DC (0.2), so DC is picked.
        foreach (var b in Boxes)
        {
            if (!b.Contains(c.Value.Lat, c.Value.Lon))
                continue;
            // Because the comparison is strict, the earlier table entry is kept when two matching
            // boxes have equal Area. Ties are therefore decided by table order.
            if (pick is null || b.Area < pick.Value.Area)
                pick = b; // smallest-area wins for overlaps (Area proxy)
        }
        // The boxes do not cover all land, so a point in a gap or outside North America returns
        // false.
        if (pick is null)
            return false;
        country = pick.Value.Country;
        admin = pick.Value.Admin;
        return true;
    }

    /// <summary>
    /// Standard CQ zone from admin within a country. AK defaults to 1 here;
    /// unknown admins return 0.
    /// </summary>
    public static int CqZoneOf(string? country, string? admin)
    {
        // The admin code is trimmed and upper-cased, but country is compared exactly and
        // case-sensitively, so "us" falls through to 0.
        var a = (admin ?? "").Trim().ToUpperInvariant();
        if (country == "US")
        {
            // A result of 0 means unknown. Any US admin not listed here, including a code
            // TryFromGrid never produces, yields 0.
            return a switch
            {
                "AK" => 1,
                "HI" => 31,
                "WA" or "OR" or "CA" or "NV" or "ID" or "UT" or "AZ" => 3,
                "ME" or "NH" or "VT" or "MA" or "RI" or "CT" or "NY" or "NJ" or "PA" or "DE" or "MD" or "DC" or "VA" or "WV" or "NC" or "SC" or "GA" or "FL" => 5,
                "MT" or "WY" or "CO" or "NM" or "ND" or "SD" or "NE" or "KS" or "OK" or "TX" or "MN" or "IA" or "MO" or "AR" or "LA" or "WI" or "IL" or "MI" or "IN" or "OH" or "KY" or "TN" or "MS" or "AL" => 4,
                _ => 0,
            };
        }
        // "VE" is the country code used for Canada in Boxes.
        if (country == "VE")
        {
            return a switch
            {
                "YT" => 1,
                "BC" => 3,
                "AB" or "SK" or "MB" or "ON" => 4,
                "NB" or "NS" or "PE" => 5,
                _ => 0, // ambiguous cases (NT, NU, QC, NL) -> 0
            };
        }
        // Every country other than "US" and "VE" yields zone 0.
        return 0;
    }

    /// <summary>
    /// US DXCC family detection off the entity string.
    /// </summary>
    public static bool IsUnitedStates(string? entity)
    {
        // "United States" and "Puerto Rico" match anywhere in the trimmed text,
        // case-insensitively. "Alaska" and "Hawaii" must be the whole trimmed string, so "Alaska
        // (USA)" is not matched through the Alaska test.
        var e = (entity ?? "").Trim();
        return e.Contains("United States", StringComparison.OrdinalIgnoreCase)
            || e.Equals("Alaska", StringComparison.OrdinalIgnoreCase)
            || e.Equals("Hawaii", StringComparison.OrdinalIgnoreCase)
            || e.Contains("Puerto Rico", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Canada family detection off the entity string.</summary>
    public static bool IsCanada(string? entity)
        => (entity ?? "").Contains("Canada", StringComparison.OrdinalIgnoreCase);
}
