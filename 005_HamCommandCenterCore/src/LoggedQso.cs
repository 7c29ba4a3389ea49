using System;

namespace HamCommandCenter.Core;

/// <summary>
/// One QSO as this station logged it.
/// </summary>
public sealed class LoggedQso
{
    /// <summary>Start of the QSO.</summary>
    public DateTimeOffset StartUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>End of the QSO, when known.</summary>
    public DateTimeOffset? EndUtc { get; set; }

    public string DxCall { get; set; } = "";

    /// <summary>
    /// Stored in hertz, while HamLogRow uses megahertz (FreqMhz), so convert when moving values
    /// between them.
    /// </summary>
    public ulong FreqHz { get; set; }

    public string Mode { get; set; } = "";

    public string Submode { get; set; } = "";

    public string RstSent { get; set; } = "";

    public string RstRcvd { get; set; } = "";

    /// <summary>The other station's grid locator.</summary>
    public string DxGrid { get; set; } = "";

    public string TxPower { get; set; } = "";

    public string Comments { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Distance to the other station, when known.</summary>
    public int? DistanceKm { get; set; }

    public string Operator { get; set; } = "";

    /// <summary>
    /// The logging station's own call and grid, as opposed to the Dx fields.
    /// </summary>
    public string MyCall { get; set; } = "";

    public string MyGrid { get; set; } = "";

    public string Qth { get; set; } = "";

    public string PropMode { get; set; } = "";

    /// <summary>True for rows replayed out of ADIF files.</summary>
    public bool FromAdif { get; set; }
}
