
/*
 * Plain mutable holders for PSK Reporter results. PskState wraps a list of PskLink reception links
 * together with counts and a status string that starts as idle. PskFindState wraps one station
 * search, with its nearby PskFindHit entries and a HeardYou hit that starts null. The lists
 * default to empty arrays, so readers can iterate them without a null check.
 */
namespace HamCommandCenter.Core;

/// <summary>
///     One PSK Reporter reception link: the station at the other end, its grid, band,
///     mode, SNR, time, distance and bearing, and its DXCC entity.
/// </summary>
public sealed class PskLink
{
    public string Role { get; set; } = "";
    public string Call { get; set; } = "";
    public string Grid { get; set; } = "";
    public double FreqHz { get; set; }
    public double Khz { get; set; }
    public int Snr { get; set; }
    public System.DateTimeOffset Utc { get; set; }
    public string Sender { get; set; } = "";
    public string Receiver { get; set; } = "";
    public string SenderGrid { get; set; } = "";
    public string ReceiverGrid { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Band { get; set; } = "";
    public string Dxcc { get; set; } = "";
    public double Km { get; set; }
    public double Az { get; set; }
    /// <summary>
    /// Lat and Lon default to 0, so an unset position looks the same as 0°, 0°. Unlike the spot
    /// types, there is no NaN marker for an unknown position.
    /// </summary>
    public double Lat { get; set; }
    public double Lon { get; set; }
    public string Region { get; set; } = "";
    public string Software { get; set; } = "";
    public string Antenna { get; set; } = "";
    public string Rig { get; set; } = "";
    public bool Lotw { get; set; }
}

public sealed class PskState
{
    public string Status { get; set; } = "idle";
    public System.DateTimeOffset Fetched { get; set; }
    /// <summary>
    /// Starts as a shared empty array, not null. Consumers see it as read-only, but the setter lets
    /// a whole new list be swapped in.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PskLink> Links { get; set; } = System.Array.Empty<PskLink>();
    public int RawReports { get; set; }
    public int HeardMe { get; set; }
    public int IHeard { get; set; }
    public int Entities { get; set; }
    public bool Valid { get; set; }
}

// One station found in a PSK Reporter search.
public sealed class PskFindHit
{
    public string Call { get; set; } = "";
    public string Grid { get; set; } = "";
    public string Band { get; set; } = "";
    public string Mode { get; set; } = "";
    public int Snr { get; set; }
    public System.DateTimeOffset Utc { get; set; }
    public double Km { get; set; }
    public double Az { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public bool IsMe { get; set; }
}

public sealed class PskFindState
{
    public string Call { get; set; } = "";
    public int WaitSec { get; set; }
    public string Status { get; set; } = "idle";
    public bool Network { get; set; }
    public System.DateTimeOffset Fetched { get; set; }
    public string Grid { get; set; } = "";
    public string Dxcc { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public System.Collections.Generic.IReadOnlyList<PskFindHit> Near { get; set; } = System.Array.Empty<PskFindHit>();
    /// <summary>
    /// HeardYou has no initializer, so it stays null until it is set. Check it for null before
    /// reading its fields.
    /// </summary>
    public PskFindHit HeardYou { get; set; }
}
