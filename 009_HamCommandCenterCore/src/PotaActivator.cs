/*
 * Plain mutable holders for live activity spots: a POTA-specific activator spot, and a generic
 * field-activity spot that carries its programme name, which defaults to POTA.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HamCommandCenter.Core;

/// <summary>
///     One live POTA activator spot.
/// </summary>
public sealed class PotaActivatorSpot
{
    public string Call { get; set; } = "";
    public string Park { get; set; } = "";
    public string ParkName { get; set; } = "";
    public string Location { get; set; } = "";
    public double FrequencyKhz { get; set; }
    public string Mode { get; set; } = "";
    public string Op { get; set; } = "";
    public string Spotter { get; set; } = "";
    public string Grid { get; set; } = "";
    public System.DateTimeOffset Utc { get; set; }
    public string Source { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// Latitude and Longitude start as NaN rather than 0, so a spot with no position can be told
    /// apart from one at 0°, 0°. Test them with double.IsNaN, since NaN never equals itself.
    /// </summary>
    public double Latitude { get; set; } = double.NaN;
    public double Longitude { get; set; } = double.NaN;
}

/// <summary>
///     One field-activity spot of any programme (SOTA, WWFF and the like), with its
///     reference, frequency, mode and source.
/// </summary>
public sealed class FieldHuntSpot
{
    public string Program { get; set; } = "POTA";
    public string Call { get; set; } = "";
    public string Ref { get; set; } = "";
    public string Name { get; set; } = "";
    public double FrequencyKhz { get; set; }
    public string Mode { get; set; } = "";
    public string Note { get; set; } = "";
    public string Spotter { get; set; } = "";
    public string Grid { get; set; } = "";
    public System.DateTimeOffset Utc { get; set; }
    public string Src { get; set; } = "";
    /// <summary>
    /// Lat and Lon also default to NaN to mark an unknown position, unlike the PSK types, whose
    /// coordinates default to 0.
    /// </summary>
    public double Lat { get; set; } = double.NaN;
    public double Lon { get; set; } = double.NaN;
}
