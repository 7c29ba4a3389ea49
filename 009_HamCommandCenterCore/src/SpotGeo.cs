namespace HamCommandCenter.Core;

/// <summary>
/// Where a spot's position comes from: its grid locator or its country.
/// </summary>
public static class SpotGeo
{
    public const string Grid = "grid";
    public const string Cty = "cty";

    /// <summary>
    /// Settle a spot's position to its best source. A spot that already has
    /// a position keeps it; when its PosKind is empty it is stamped "grid"
    /// if the spot carries a locator, otherwise "cty". A spot without a
    /// position borrows its grid square's center first, then falls back to
    /// the country match of its callsign (also filling an empty DXCC name
    /// and continent).
    /// Returns whether the spot has a position afterwards.
    /// </summary>
    public static bool EnsurePosition(Spot spot)
    {
        if (spot.HasPosition)
        {
            // Only an empty PosKind is filled; an existing one is kept even if it disagrees with
            // whether Grid is set.
            if (string.IsNullOrEmpty(spot.PosKind))
            {
                spot.PosKind = string.IsNullOrWhiteSpace(spot.Grid) ? SpotGeo.Cty : SpotGeo.Grid;
            }
            return true;
        }

        // A locator that MaidenheadToCenter cannot read falls through to the callsign lookup
        // instead of failing.
        if (!string.IsNullOrWhiteSpace(spot.Grid) &&
            Geo.MaidenheadToCenter(spot.Grid) is { } cell)
        {
            spot.Latitude = cell.Lat;
            spot.Longitude = cell.Lon;
            spot.HasPosition = true;
            spot.PosKind = SpotGeo.Grid;
            return true;
        }

        // Country lookup runs only when no usable locator exists, so a grid position always wins
        // over a country centroid.
        var match = DxccAtlas.Lookup(spot.Callsign);
        if (!match.Found)
        {
            return false;
        }

        spot.Latitude = match.Entity.Latitude;
        spot.Longitude = match.Entity.Longitude;
        spot.HasPosition = true;
        spot.PosKind = SpotGeo.Cty;
        // Name and continent are filled only when blank, so values the spot already carried are
        // not overwritten by the lookup.
        if (string.IsNullOrWhiteSpace(spot.Dxcc))
        {
            spot.Dxcc = match.Entity.Name;
        }

        if (string.IsNullOrWhiteSpace(spot.Continent))
        {
            spot.Continent = match.Entity.Continent;
        }

        return true;
    }
}
