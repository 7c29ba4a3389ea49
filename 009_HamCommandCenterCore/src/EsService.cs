/*
 * Picks the closest fresh ionosonde reading with a positive foEs within 1,200 km of the operator
 * and publishes it with a 6 m note. Alongside it go up to eight hotspot rings from fresh stations
 * reading at least 5 MHz within 6,000 km. SetLocation must be called before Ingest, or Ingest
 * clears the state instead. Every state write happens under _gate and is followed by Updated.
 * LastOk or LastFail is stamped with the time of that outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core;

/// <summary>
/// Nearest nearby ionosonde foEs plus hotspots from stations with any foEs at/above 5 MHz. foEs is
/// read from the GIRO observation itself — never derived from critical frequency via a constant.
/// </summary>
public sealed class EsService
{
    /// <summary>
    /// Strict bound: a station exactly 1,200 km away is rejected, because the search keeps only
    /// distances below the current best.
    /// </summary>
    private const double NearbyKm = 1_200d;
    private const double HotspotSearchKm = 6_000d;
    private const double HotspotMinFoEsMhz = 5d;
    private const int MaxHotspots = 8;
    /// <summary>
    /// Samples older than this are skipped, but a sample with a default Observed time is treated as
    /// fresh.
    /// </summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromHours(6);

    private readonly object _gate = new();
    private EsState _state = new();
    private LatLon _qth;
    private bool _hasFix;

    public event Action Updated;
    public DateTimeOffset LastOk { get; private set; }
    public DateTimeOffset LastFail { get; private set; }

    /// <summary>
    /// The lock guards only the read of the reference; callers receive the same EsState object that
    /// later ingests change in place.
    /// </summary>
    public EsState State { get { lock (_gate) return _state; } }

    public void SetLocation(double lat, double lon) { _qth = new LatLon(lat, lon); _hasFix = true; }

    public void Ingest(IReadOnlyList<IonosondeSample> stations)
    {
        // With no location no distance can be measured, so the state is cleared, hotspots
        // included.
        if (!_hasFix) { MarkNone("no nearby ionosonde foEs"); return; }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        IonosondeSample best = null;
        // Seeding the best distance with NearbyKm makes it the cutoff, and each accepted station
        // tightens it. For example, stations at 900 km and then 400 km leave the 400 km one.
        double bestKm = NearbyKm;
        foreach (IonosondeSample s in stations)
        {
            if (s.FoEs <= 0) continue;
            if (s.Observed != default && now - s.Observed > Fresh) continue;
            double km = Geo.HaversineKm(_qth, new LatLon(s.Latitude, s.Longitude));
            if (km >= bestKm) continue;
            bestKm = km;
            best = s;
        }

        // Hotspots are built whether or not a nearby station was found.
        List<EsHotspot> hotspots = BuildHotspots(stations, now);

        // No nearby station still counts as a failure, but the hotspots found are kept rather than
        // cleared.
        if (best == null)
        {
            lock (_gate)
            {
                _state.Valid = false; _state.FoEsMhz = -1; _state.Station = "";
                _state.Note = "no nearby ionosonde foEs"; _state.Credit = "GIRO via KC2G";
                _state.Hotspots = hotspots;
            }
            LastFail = DateTimeOffset.UtcNow; Updated?.Invoke(); return;
        }

        double foEs = best.FoEs;   // the real observed parameter
        lock (_gate)
        {
            _state.Valid = true;
            _state.FoEsMhz = foEs;
            _state.Station = best.Name;
            _state.Ursicode = best.Code;
            _state.Credit = "GIRO via KC2G · " + (string.IsNullOrWhiteSpace(best.Name) ? best.Code : best.Name);
            _state.Note = NoteForFoEs(foEs);
            _state.Hotspots = hotspots;
        }
        LastOk = DateTimeOffset.UtcNow; Updated?.Invoke();
    }

    /// <summary>Plot points where this instant's foEs is at/above 5 MHz.</summary>
    private List<EsHotspot> BuildHotspots(IReadOnlyList<IonosondeSample> stations, DateTimeOffset now)
    {
        // The same radius applies to every hotspot, so it is computed once per call.
        double radiusKm = Geo.EsMaxHopKm(105);
        var list = new List<EsHotspot>();
        foreach (IonosondeSample s in stations)
        {
            if (s.FoEs < HotspotMinFoEsMhz) continue;
            if (s.Observed != default && now - s.Observed > Fresh) continue;
            // Ignore stations far from the operator — GIRO is global.
            if (_hasFix && Geo.HaversineKm(_qth, new LatLon(s.Latitude, s.Longitude)) > HotspotSearchKm) continue;
            list.Add(new EsHotspot
            {
                Latitude = s.Latitude,
                Longitude = s.Longitude,
                FoEsMhz = s.FoEs,
                Station = string.IsNullOrWhiteSpace(s.Name) ? s.Code : s.Name,
                RadiusKm = radiusKm,
                Ring = Geo.CircleRing(new LatLon(s.Latitude, s.Longitude), radiusKm, 36)
            });
        }
        // Ranks by foEs after filtering and keeps the eight strongest.
        return list.OrderByDescending(h => h.FoEsMhz).Take(MaxHotspots).ToList();
    }

    public static string NoteForFoEs(double foMhz)
    {
        // Thresholds are inclusive: 12.0 gives the first note, 9.5 the second, and 8.9 the last.
        if (foMhz >= 12) return "foEs ≥ 12 MHz · 6 m Es possible";
        if (foMhz >= 9) return "foEs elevated · watch 6 m";
        return "foEs below 6 m";
    }

    private void MarkNone(string note)
    {
        lock (_gate) { _state.Valid = false; _state.FoEsMhz = -1; _state.Station = ""; _state.Note = note;
            _state.Credit = "GIRO via KC2G"; _state.Hotspots = new List<EsHotspot>(); }
        LastFail = DateTimeOffset.UtcNow; Updated?.Invoke();
    }
}
