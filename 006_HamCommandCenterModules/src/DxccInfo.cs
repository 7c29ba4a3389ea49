namespace HamCommandCenter.Modules;

/// <summary>What is known about the DXCC entity a callsign belongs to.</summary>
public sealed record DxccInfo
{
    /// <summary>
    /// False for Unknown, and its other fields then keep their defaults.
    /// </summary>
    public bool Found { get; init; }
    public string Entity { get; init; } = "";
    /// <summary>The prefix that matched.</summary>
    public string Prefix { get; init; } = "";
    public string Continent { get; init; } = "";
    /// <summary>
    /// Null means the zone, or the position below, is not known.
    /// </summary>
    public int? CqZone { get; init; }
    public double? Lat { get; init; }
    public double? Lon { get; init; }

    public static readonly DxccInfo Unknown = new();
}
