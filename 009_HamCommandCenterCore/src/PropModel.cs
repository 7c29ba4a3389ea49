namespace HamCommandCenter.Core;

/// <summary>Propagation-pane payloads. The live objects stay held by the caller;
/// these only convert.</summary>
public static class PropModel
{
    /// <summary>The coverage grid with its rel values as base64; null when the grid
    /// is empty.</summary>
    public static object? CoverGrid(CoverageGrid g) =>
        g.Rel.Length == 0 ? null : new
        {
            g.Lat0, g.Lon0, g.DLat, g.DLon,
            nLat = g.NLat, nLon = g.NLon, g.Version, g.Engine,
            rel = Convert.ToBase64String(g.Rel)
        };

    /// <summary>Tropo at two points: the QTH and the path midpoint.</summary>
    public static object Tropo(TropoState t) => new
    {
        qth = Profile(t.Qth),
        mid = Profile(t.Mid),
        grid = t.Grid.Engine
    };

    public static object Profile(TropoProfile p) => new
    {
        valid = p.Valid, grade = p.Grade, minDmdh = p.MinDmdh,
        ductBaseM = p.DuctBaseM, ductTopM = p.DuctTopM,
        elevationM = p.ElevationM, ductBelowQth = p.DuctBelowQth,
        note = p.Note, source = p.Source
    };

    /// <summary>Sporadic-E: foEs MHz of the reporting station, credit and note, the
    /// PSK cloud count, and the hotspots with their rings.</summary>
    public static object Es(EsState e, int pskClouds) => new
    {
        valid = e.Valid, foEsMhz = e.FoEsMhz, station = e.Station,
        credit = e.Credit, note = e.Note,
        persistDays = pskClouds,
        hotspots = e.Hotspots.Select(h => new
        {
            h.Latitude, h.Longitude, h.FoEsMhz, h.Station,
            radiusKm = h.RadiusKm, ring = h.Ring
        })
    };

    /// <summary>The number of 6 m links at sporadic-E range (800–2500 km).</summary>
    public static int CountEsClouds(IEnumerable<PskLink> links) =>
        links.Count(l => l.Band.Equals("6m", StringComparison.OrdinalIgnoreCase) &&
                         l.Km is >= 800 and <= 2500);

    /// <summary>The Moon's az/el from the station and, for a selected grid, whether a
    /// common Moon window is open. Without identity only <c>ok = false</c>.</summary>
    public static object Moon(bool identityOk, double lat, double lon, string selectedGrid, DateTimeOffset now)
    {
        // Without identity the payload has only ok, so the Deck must check ok before reading
        // az/el.
        if (!identityOk)
            return new { ok = false };
        var mine = new LatLon(lat, lon);
        var sky = HamCommandCenter.Core.Moon.AzEl(mine, now);
        object? window = null;
        var open = false;
        if (!string.IsNullOrWhiteSpace(selectedGrid))
        {
            // An unparseable grid leaves open false and window null, just like an empty one.
            if (Geo.MaidenheadToCenter(selectedGrid) is { } remote)
            {
                var (commonOpen, _, farSky) = HamCommandCenter.Core.Moon.CommonWindow(mine, remote, now);
                open = commonOpen;
                window = new
                {
                    az = Math.Round(farSky.AzimuthDeg, 1),
                    el = Math.Round(farSky.ElevationDeg, 1)
                };
            }
        }
        return new
        {
            ok = true, az = Math.Round(sky.AzimuthDeg, 1), el = Math.Round(sky.ElevationDeg, 1),
            above = sky.ElevationDeg > 0, open, window,
            note = "Moon az/el · not a satellite tracker"
        };
    }

    /// <summary>Meteor showers: the active shower now (if any) with its ZHR, and the
    /// next one with the days until it.</summary>
    public static object Meteor(DateTimeOffset now)
    {
        var (active, next, days) = MeteorCalendar.Around(now);
        return new
        {
            shower = active?.Name ?? "", zhr = active?.Zhr ?? 0,
            nextShower = next.Name, nextZhr = next.Zhr, days,
            note = active is null
                ? "next shower " + next.Name + " in " + days + " d · not a path forecast"
                : active.Value.Name + " · ZHR " + active.Value.Zhr + " · MSK144 sked"
        };
    }
}
