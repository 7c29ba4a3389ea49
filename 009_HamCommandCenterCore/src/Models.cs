/*
 * Mutable data shapes for spots, alerts, solar and weather readings, ionosonde samples,
 * propagation results, VOACAP circuits and sweeps, coverage grids, tropo and sporadic-E state, and
 * the operator's position. Every string property of the classes starts non-null, and every list or
 * nested object is created up front, so a fresh instance can be read without null checks. Several
 * numbers default to sentinels rather than zero, and all Valid and Ok flags start false.
 * AntennaModel is the only type with logic: a fixed catalogue and a lookup by id.
 */
using System;

namespace HamCommandCenter.Core;

/// <summary>
/// No property validates or derives another, so Band and Mode need not agree with FrequencyKhz
/// unless the code that fills them makes it so.
/// </summary>
public sealed class Spot
{
    public string Key { get; set; } = "";
    public string Callsign { get; set; } = "";
    public string AsSpotted { get; set; } = "";
    public double FrequencyKhz { get; set; }
    public string Spotter { get; set; } = "";
    public string Band { get; set; } = "";
    public string Mode { get; set; } = "";
    public int Snr { get; set; }
    public DateTimeOffset Utc { get; set; }
    public string Comment { get; set; } = "";
    public string Grid { get; set; } = "";
    /// <summary>
    /// Latitude and Longitude stay 0 until resolved. Read them only when HasPosition is true,
    /// because 0,0 is also a real point.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>True only when lat/lon were resolved (callsign prefix / Maidenhead locator).</summary>
    public bool HasPosition { get; set; }
    public string Dxcc { get; set; } = "";
    public string Continent { get; set; } = "";
    public bool Pota { get; set; }
    public string Source { get; set; } = "";
    /// <summary>
    /// Needed starts true, the only Spot flag with a default other than false.
    /// </summary>
    public bool Needed { get; set; } = true;
    /// <summary>Propagation result for this DX↔QTH path (set on refresh).</summary>
    public double MufMhz { get; set; }
    /// <summary>0-100, -1 when unknown.</summary>
    public int OpeningPercent { get; set; } = -1;
    public bool Grayline { get; set; }
    /// <summary>How the opening/MUF was estimated.</summary>
    public string PropSource { get; set; } = "";
    /// <summary>How the DX point was derived: "grid" (real locator), "prefix", or "none".</summary>
    public string PosKind { get; set; } = "";
}

public sealed class Alert
{
    public string Id { get; set; } = "";
    public string Severity { get; set; } = "";     // red | orange | yellow | green | blue
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTimeOffset Utc { get; set; }
}

public sealed class SolarState
{
    /// <summary>
    /// Every index starts at 0 and Valid starts false, so check Valid before trusting a zero flux
    /// or K-index.
    /// </summary>
    public int Flux { get; set; }
    public int AIndex { get; set; }
    public int KIndex { get; set; }
    public int Sunspots { get; set; }
    public string Updated { get; set; } = "";
    /// <summary>"Quiet" | "Active" | "Storm" … from K-index.</summary>
    public string GeomagField { get; set; } = "";
    /// <summary>"HIGH" | "Normal" — from SFI heuristic.</summary>
    public string Noise { get; set; } = "";
    public bool Valid { get; set; }
}

public sealed class IonosondeSample
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Mufd { get; set; }
    public double FoF2 { get; set; }
    public double FoEs { get; set; }
    public double Md { get; set; }
    public DateTimeOffset Observed { get; set; }
}

/// <summary>Result for one path (spot → QTH).</summary>
public sealed class PropResult
{
    public string SpotKey { get; set; } = "";
    public double MufMhz { get; set; }
    /// <summary>
    /// Unlike Spot.OpeningPercent, this one defaults to 0, not -1, so copying an unfilled result
    /// onto a spot turns unknown into 0 %.
    /// </summary>
    public int OpeningPercent { get; set; }
    public bool Grayline { get; set; }
    public string Source { get; set; } = "";
}

public sealed class VoacapCircuit
{
    // Raw circuit outputs
    public int Rel { get; set; }
    public int Mufday { get; set; }
    public double MufMhz { get; set; }
    public double FotMhz { get; set; }
    public double HpfMhz { get; set; }
    public double FreqMhz { get; set; }
    public double ShortKm { get; set; }
    public double LongKm { get; set; }
    public double ShortAz { get; set; }
    public double ShortAzBack { get; set; }
    public double LongAz { get; set; }
    public double LongAzBack { get; set; }
    public double MidLat { get; set; }
    public double MidLon { get; set; }
    public double LongMidLat { get; set; }
    public double LongMidLon { get; set; }
    /// <summary>
    /// Sdbw, Snr50 and ReqSnr start at -200, -50 and 19 rather than 0, so a circuit that is never
    /// filled in carries these values and not zeros.
    /// </summary>
    public double Sdbw { get; set; } = -200;
    public double Snr50 { get; set; } = -50;
    public double ReqSnr { get; set; } = 19;
    public bool Grayline { get; set; }
    public bool LongPath { get; set; }
    public double AngleDeg { get; set; }
    public int Method { get; set; }
    public string Source { get; set; } = "";   // engine identifier
    public string IonMode { get; set; } = "";
}

/// <summary>One cell in a solved 24 h × freq matrix.</summary>
public sealed class SweepPoint
{
    public double FreqMhz { get; set; }
    public int HourUtc { get; set; }
    public string Band { get; set; } = "";
    public int Rel { get; set; }
    public double MufMhz { get; set; }
    public double FotMhz { get; set; }
    public double HpfMhz { get; set; }
}

/// <summary>Full QTH↔TX sweep (not a spot overlay).</summary>
public sealed class VoacapSweep
{
    /// <summary>
    /// Ok and Official start false and both point lists start empty, so a failed sweep can be
    /// returned without any nulls.
    /// </summary>
    public bool Ok { get; set; }
    public bool Official { get; set; }
    public string Engine { get; set; } = "";
    public string Hint { get; set; } = "";
    /// <summary>One point per frequency (Frequency Prediction graph).</summary>
    public System.Collections.Generic.List<SweepPoint> ByFreq { get; set; } = new();
    /// <summary>One point per UTC hour (Overall Prediction).</summary>
    public System.Collections.Generic.List<SweepPoint> ByHour { get; set; } = new();
}

public sealed class CoverageCell
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int Rel { get; set; }
    public double Sdbw { get; set; }
    public int Mufday { get; set; }
    public double Snr50 { get; set; }
}

/// <summary>Serialized shape of a wide-area coverage grid.</summary>
public sealed class CoverageGrid
{
    /// <summary>
    /// Nothing here ties the length of Rel to NLat or NLon. Rel starts as the shared empty array
    /// from Array.Empty.
    /// </summary>
    public double Lat0 { get; set; }
    public double Lon0 { get; set; }
    public double DLat { get; set; }
    public double DLon { get; set; }
    public int NLat { get; set; }
    public int NLon { get; set; }
    public byte[] Rel { get; set; } = Array.Empty<byte>();
    public int Version { get; set; }
    public DateTimeOffset When { get; set; }
    public string Engine { get; set; } = "";
}

/// <summary>
/// Per-antenna pattern. <see cref="GainDbi"/> is the boresight figure; <see cref="HeightM"/>
/// is the height above ground.
/// </summary>
public readonly record struct AntennaModel(
    string Id, string Label, double GainDbi, double HeightM, bool Yagi)
{
    /// <summary>Built-in catalog.</summary>
    public static readonly AntennaModel[] Catalog =
    [
        new AntennaModel("yagi2-15", "Yagi 2-el @ 15 m", 5.5, 15, true),
        new AntennaModel("yagi3-10", "Yagi 3-el @ 10 m", 7.2, 10, true),
        new AntennaModel("yagi3-20", "Yagi 3-el @ 20 m", 7.5, 20, true),
        new AntennaModel("yagi5-15", "Yagi 5-el @ 15 m", 10.0, 15, true),
        new AntennaModel("yagi5-20", "Yagi 5-el @ 20 m", 10.2, 20, true),
        new AntennaModel("hexbeam-12", "Hexbeam @ 12 m", 5.5, 12, true),
        new AntennaModel("quad2-15", "Quad 2-el @ 15 m", 7.0, 15, true),
        new AntennaModel("dipole-10", "Dipole @ 10 m", 2.15, 10, false),
        new AntennaModel("dipole-20", "Dipole @ 20 m", 2.15, 20, false),
        new AntennaModel("invv-10", "Inverted-V @ 10 m", 1.8, 10, false),
        new AntennaModel("doublet-12", "Doublet 2×20 m @ 12 m", 2.0, 12, false),
        new AntennaModel("ocf-12", "OCF / Windom @ 12 m", 2.0, 12, false),
        new AntennaModel("efhw-12", "EFHW ½-wave @ 12 m", 2.1, 12, false),
        // — wires & slopers
        new AntennaModel("longwire-20", "Hilo largo 20 m @ 8 m", 1.0, 8, false),
        new AntennaModel("longwire-40", "Hilo largo 40 m @ 10 m", 2.5, 10, false),
        new AntennaModel("longwire-80", "Hilo largo 80 m @ 12 m", 3.5, 12, false),
        new AntennaModel("sloper-15", "Sloper @ 15 m", 1.5, 15, false),
        new AntennaModel("invl-12", "Inverted-L 20+10 m", 1.2, 12, false),
        // — verticals
        new AntennaModel("vertical", "Vertical ¼-wave", 0.5, 8, false),
        new AntennaModel("gp", "Ground plane ¼ @ 8 m", 1.5, 8, false),
        new AntennaModel("vert-58", "Vertical ⅝-wave", 3.0, 10, false),
        new AntennaModel("vert-half", "Vertical ½-wave", 2.2, 12, false),
        new AntennaModel("vert-43", "Vertical 13 m (43 ft)", 0.8, 13, false),
        new AntennaModel("loop-3", "Loop magnético", -2.5, 2, false),
        new AntennaModel("iso", "Isotropic", 0.0, 10, false),
    ];

    /// <summary>
    /// Resolve antenna id to a fixture. Unknown → dipole fallback.
    /// </summary>
    public static AntennaModel Resolve(string? id)
    {
        // Null becomes empty, then trimming and invariant lowercasing normalize the input: "
        // Yagi3-20 " resolves to yagi3-20, which gives 7.5 dBi at 20 m.
        var key = (id ?? "").Trim().ToLowerInvariant();
        foreach (var m in Catalog)
            if (m.Id == key) return m;
        // An unknown or empty id falls back to dipole-10, found by a second scan. The Catalog[0]
        // line below is reached only if that id leaves the catalogue.
        foreach (var m in Catalog)
            if (m.Id == "dipole-10") return m;
        return Catalog[0];
    }
}

/// <summary>
/// Valid and Severe start false, so a default instance signals neither data nor severe weather.
/// </summary>
public sealed class WeatherState
{
    public double TemperatureC { get; set; }
    public double PrecipitationMm { get; set; }
    public double WindKmh { get; set; }
    public int Code { get; set; }
    public string Summary { get; set; } = "";
    public bool Severe { get; set; }
    public bool Valid { get; set; }
}

/// <summary>Tropo ducting profile at a location.</summary>
public sealed class TropoProfile
{
    public bool Valid { get; set; }
    /// <summary>
    /// Grade defaults to an em dash and both duct bounds to -1, so a fresh profile never reports a
    /// duct starting at 0 m.
    /// </summary>
    public string Grade { get; set; } = "—";
    public double MinDmdh { get; set; }
    public double ElevationM { get; set; }
    public bool DuctBelowQth { get; set; }
    public double DuctBaseM { get; set; } = -1;
    public double DuctTopM { get; set; } = -1;
    public string Note { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>QTH + mid-path tropo profiles.</summary>
public sealed class TropoState
{
    /// <summary>
    /// Both profiles and the grid are created up front, so Qth, Mid and Grid are non-null on a new
    /// instance.
    /// </summary>
    public TropoProfile Qth { get; set; } = new();
    public TropoProfile Mid { get; set; } = new();
    public CoverageGrid Grid { get; set; } = new();
}

/// <summary>Sporadic-E hotspot.</summary>
public sealed class EsHotspot
{
    /// <summary>Cloud center (WGS84).</summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double FoEsMhz { get; set; }
    public double RadiusKm { get; set; }
    public string Station { get; set; } = "";
    /// <summary>Closed loop [[lon,lat], …] for map polygon.</summary>
    public System.Collections.Generic.List<double[]> Ring { get; set; } = new();
}

public sealed class EsState
{
    /// <summary>Closest/strongest cloud foEs (MHz, -1 unknown).</summary>
    public double FoEsMhz { get; set; } = -1;
    /// <summary>Best station label.</summary>
    public string Station { get; set; } = "";
    public string Ursicode { get; set; } = "";
    /// <summary>
    /// Credit is the only EsState string with a non-empty preset value.
    /// </summary>
    public string Credit { get; set; } = "GIRO / DIDBase";
    public string Note { get; set; } = "";
    public int PskClouds { get; set; }
    public bool Valid { get; set; }
    /// <summary>All qualified clouds for map markers.</summary>
    public System.Collections.Generic.List<EsHotspot> Hotspots { get; set; } = new();
}

/// <summary>Operator station position + callsign.</summary>
public sealed class OperatorIdentity
{
    public string Callsign { get; set; } = "";
    public string Grid { get; set; } = "";
    /// <summary>
    /// Coordinates default to 0,0 while Valid starts false, so check Valid before plotting, since
    /// 0,0 is a real point.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>True when the position is a real fix.</summary>
    public bool Valid { get; set; }
}
