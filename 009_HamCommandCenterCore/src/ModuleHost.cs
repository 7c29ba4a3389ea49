using System.Text.RegularExpressions;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

public sealed class StationBands : IBandPlan
{
    public static readonly StationBands Instance = new();

    private static readonly string[] Known =
    [
        "2200m", "630m", "160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m",
        "8m", "6m", "4m", "2m", "1.25m", "70cm", "33cm", "23cm", "13cm", "9cm", "5cm", "3cm", "1.2cm",
    ];

    // Phone and CW centres come from Geo; digital dials are delegated to DigiProtocol.

    private static readonly Dictionary<string, long> Rtty = new(StringComparer.OrdinalIgnoreCase)
    {   // RTTY dials
        ["80m"] = 3590_000, ["40m"] = 7040_000, ["30m"] = 10142_000, ["20m"] = 14085_000, ["17m"] = 18105_000,
        ["15m"] = 21085_000, ["12m"] = 24925_000, ["10m"] = 28085_000,
    };

    private static readonly HashSet<string> Digital = new(StringComparer.OrdinalIgnoreCase)
    { "FT8", "FT4", "Q65", "JT65", "JT9", "FST4", "FST4W", "WSPR", "MSK144", "JT4" };

    /// <summary>(from, to, dxFrom, dxTo, qrs, qrp) kHz — CW segment per band, its DX window and
    /// the QRS / QRP centres. Zero means the band has none.</summary>
    private static readonly (double From, double To, double DxFrom, double DxTo, double Qrs, double Qrp)[] CwPlan =
    {
        (1810, 1840, 1830, 1840, 0, 1812), (3500, 3560, 3500, 3510, 3555, 3560), (7000, 7050, 7000, 7025, 0, 7030),
        (10100, 10130, 0, 0, 0, 10116), (14000, 14060, 14000, 14025, 14055, 14060), (18068, 18095, 0, 0, 0, 18086),
        (21000, 21070, 0, 0, 0, 21060), (24890, 24915, 0, 0, 0, 24906), (28000, 28070, 0, 0, 28055, 28060),
    };

    /// <summary>NCDXF/IARU beacon service segments (kHz).</summary>
    private static readonly (double From, double To)[] Beacons =
    { (14099, 14101), (18109, 18111), (21149, 21151), (24929, 24931), (28199, 28201) };

    public IReadOnlyList<string> Bands => Known;

    public string NameOf(long hz)
    {
        if (hz <= 0) return "";
        // Geo works in kHz, so 14074000 Hz is passed as 14074.0; its "—" no-band marker becomes an
        // empty string.
        var band = Geo.BandName(hz / 1000.0);
        return band == "—" ? "" : band;
    }

    /// <summary>
    /// The positive check comes first so the cast to ulong never wraps a negative frequency.
    /// </summary>
    public bool IsAmateur(long hz) => hz > 0 && Geo.IsAmateurHz((ulong)hz);

    public long DialHz(string band, string mode)
    {
        var b = Geo.NormBand(band ?? "");
        // An unknown or unnormalisable band gives 0 for every mode; 0 always means "no
        // suggestion".
        if (!Known.Contains(b, StringComparer.OrdinalIgnoreCase)) return 0;
        string mo = (mode ?? "").Trim().ToUpperInvariant();
        // Q65 submodes such as "Q65A" share the plain Q65 dial.
        if (mo.StartsWith("Q65", StringComparison.Ordinal)) mo = "Q65";
        if (Digital.Contains(mo))
        {   // DigiProtocol owns every digital offset; a band it has no dial for returns nothing.
            if (!DigiProtocol.HasDial(mo, b)) return 0;
            return Hz(DigiProtocol.DialKhz(b, mo));
        }
        if (mo == "RTTY" || mo == "RTTYR" || mo == "RTTY-R") return Rtty.TryGetValue(b, out var rh) ? rh : 0;
        bool cw = mo is "CW" or "CWR" or "CW-R";
        if (cw) return Hz(Geo.CwCenterKhz(b));
        // The 30 m band carries no phone, so a bare phone mode offers nothing there.
        if (mo is "USB" or "LSB" or "SSB" or "AM" or "FM" or "PHONE")
            return b.Equals("30m", StringComparison.OrdinalIgnoreCase) ? 0 : Hz(Geo.PhoneCenterKhz(b));
        return 0;
    }

    /// <summary>
    /// A zero or negative kHz value from Geo maps to 0 Hz; e.g. 14074.0 kHz becomes 14074000 Hz.
    /// </summary>
    private static long Hz(double khz) => khz > 0 ? (long)Math.Round(khz * 1000) : 0;

    /// <summary>Where CW sits on a plotted dial: beacon / qrs / qrp / dx / cw / other (empty off
    /// the band). Overlaps take the narrower window — QRP inside the narrow-band segment.</summary>
    public string CwSegment(long hz)
    {
        if (!IsAmateur(hz)) return "";
        double k = hz / 1000.0;
        // Beacon windows are tested before the CW plan, so a frequency in both is always reported
        // as "beacon".
        foreach (var (a, b) in Beacons) if (k >= a && k <= b) return "beacon";
        foreach (var (from, to, dxFrom, dxTo, qrs, qrp) in CwPlan)
        {
            // Segments are inclusive at both ends and taken in table order, so the first match
            // decides.
            if (k < from || k > to) continue;
            // QRP is tested before QRS and DX, so on 80 m and 20 m a dial within 2 kHz of both
            // centres reads "qrp"; e.g. 3557 kHz is 2 from 3555 and 3 from 3560, yet 3558 returns
            // "qrp".
            if (qrp > 0 && Math.Abs(k - qrp) <= 2) return "qrp";
            if (qrs > 0 && Math.Abs(k - qrs) <= 2) return "qrs";
            // The DX window is half-open, unlike the segment: 7025 kHz is "cw", not "dx". A zero
            // dxTo means no DX window, so the check is skipped.
            if (dxTo > 0 && k >= dxFrom && k < dxTo) return "dx";
            return "cw";
        }
        // An amateur frequency outside every CW segment, such as phone or VHF, is "other", not
        // empty.
        return "other";
    }
}

/// <summary>The brain's clock — the one IStationClock the host owns.</summary>
public sealed class SystemStationClock : IStationClock
{
    public static readonly SystemStationClock Instance = new();
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>Geodesy + DXCC as the modules' geo seam sees them. Wraps StationLocator; DXCC is
/// resolved on demand from DxccAtlas.</summary>
public sealed class StationGeo : IGeo
{
    public static readonly StationGeo Instance = new();

    public bool IsGrid(string grid) => StationLocator.IsValid(grid);

    public GeoPoint? Center(string grid)
        => StationLocator.TryParse(grid, out var p) ? new GeoPoint(p.Lat, p.Lon) : null;

    public GeoPath? Path(string fromGrid, string toGrid)
    {
        var p = StationLocator.Between(fromGrid, toGrid);
        return p is { } v ? new GeoPath(v.Km, v.IaruKm, v.AzimuthDeg, v.BackAzimuthDeg) : null;
    }

    /// <summary>Resolve a callsign to its DXCC entity, CQ zone and a representative point.</summary>
    public DxccInfo Dxcc(string call)
    {
        // Angle brackets are stripped so a hashed-call form such as "<K1ABC>" resolves like the
        // bare call.
        var c = (call ?? "").Trim().ToUpperInvariant().Replace("<", "").Replace(">", "");
        if (c.Length < 2) return DxccInfo.Unknown;
        var hit = DxccAtlas.Lookup(c);
        if (!hit.Found) return DxccInfo.Unknown;
        // A zone of 0 or less from CtyCatalog is stored as null, not 0.
        int cq = CtyCatalog.CqZone(c);   // call-sign rules first
        return new DxccInfo
        {
            Found = true,
            Entity = hit.Entity.Name,
            Prefix = hit.Entity.Prefix,
            Continent = hit.Entity.Continent,
            CqZone = cq > 0 ? cq : null,
            Lat = hit.Entity.Latitude,   // representative centroid
            Lon = hit.Entity.Longitude,
        };
    }
}

/// <summary>IStationMap — the Map tab drawn for module code. Points and path are validated
/// and held here; every change bumps the revision and notifies the host.</summary>
public sealed class ModuleMapLayer : IStationMap
{
    public const int MaxPoints = 500;

    private readonly object _gate = new();
    private readonly Action<string, string?> _focus;
    private readonly Action _changed;
    private MapPoint[] _points = Array.Empty<MapPoint>();
    private MapPath? _path;
    private int _rev;

    public ModuleMapLayer(Action<string, string?> focus, Action changed)
    {
        _focus = focus;
        _changed = changed;
    }

    public void Points(IReadOnlyList<MapPoint> points)
    {
        // Invalid points are filtered before Take, so up to MaxPoints valid points survive even
        // when the input holds more invalid ones.
        var clean = (points ?? Array.Empty<MapPoint>())
            .Where(Valid).Take(MaxPoints).Select(p => p with { Label = S(p.Label), Color = Color(p.Color) }).ToArray();
        // The array is swapped whole under the lock, so Snapshot never sees a half-built list.
        lock (_gate) { _points = clean; _rev++; }
        // The callback runs outside the lock, so a host that calls Snapshot from it cannot
        // deadlock on _gate.
        _changed();
    }

    public void Path(MapPath? path)
    {
        // One out-of-range end drops the whole path rather than keeping a broken line.
        if (path != null && (!Valid(path.From) || !Valid(path.To))) path = null;
        lock (_gate) { _path = path is { } v ? v with { Color = Color(v.Color), Label = S(v.Label, 40) } : null; _rev++; }
        _changed();
    }

    /// <summary>Ask the Map tab to show this call sign. No-op without a call sign.</summary>
    public void Focus(string call, string? grid)
    {
        if (string.IsNullOrWhiteSpace(call)) return;
        _focus(call.Trim().ToUpperInvariant(), grid);
    }

    public void Clear()
    {
        lock (_gate) { _points = Array.Empty<MapPoint>(); _path = null; _rev++; }
        _changed();
    }

    /// <summary>The current points and path with their revision, or null when there is nothing
    /// to draw.</summary>
    public object? Snapshot()
    {
        lock (_gate)
        {
            // Revision bumps are still counted while empty, so the next non-empty snapshot carries
            // a higher rev than any earlier one.
            if (_points.Length == 0 && _path == null) return null;
            return new
            {
                rev = _rev,
                points = _points.Select(p => new { lat = p.Lat, lon = p.Lon, label = p.Label, color = p.Color }).ToArray(),
                path = _path == null ? null : new
                {
                    from = new { lat = _path.From.Lat, lon = _path.From.Lon },
                    to = new { lat = _path.To.Lat, lon = _path.To.Lon },
                    label = _path.Label, color = _path.Color,
                },
            };
        }
    }

    private static bool Valid(MapPoint? p) => p != null && Valid(new GeoPoint(p.Lat, p.Lon));
    private static bool Valid(GeoPoint p)
        => !double.IsNaN(p.Lat) && !double.IsNaN(p.Lon) && Math.Abs(p.Lat) <= 90 && Math.Abs(p.Lon) <= 180;

    /// <summary>
    /// Labels are cut to 40 characters; null becomes an empty string.
    /// </summary>
    private static string S(string? s, int max = 40)
        => (s ?? "").Length <= max ? s ?? "" : s!.Substring(0, max);

    // The map inlines colors into SVG/CSS after this regex and renders badge text via
    // innerHTML — anything that is not a hex color is not a color.
    private static string Color(string? c)
        => Regex.IsMatch((c ?? "").Trim(), @"^#[0-9a-fA-F]{3,8}$") ? (c ?? "").Trim() : "#3EC8E8";
}
