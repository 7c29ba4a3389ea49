/*
 * Holds one logged contact as a mutable bag of properties with no validation. Text properties
 * start as "" rather than null, and the confirmation flags start as false.
 */
using System;

namespace HamCommandCenter.Core;

/// <summary>
/// One QSO row: callsign, time, band, mode, location, award references and
/// confirmation flags.
/// </summary>
public sealed class HamLogRow
{
    public string Id { get; set; } = "";

    public string Call { get; set; } = "";

    public string Station { get; set; } = "";

    public string Operator { get; set; } = "";

    /// <summary>
    /// Starts at the DateTimeOffset default, unlike LoggedQso.StartUtc, which starts at the current
    /// time.
    /// </summary>
    public DateTimeOffset StartUtc { get; set; }

    /// <summary>
    /// Starts at 0, and nothing here keeps it consistent with Band.
    /// </summary>
    public double FreqMhz { get; set; }

    public string Band { get; set; } = "";

    public string Mode { get; set; } = "";

    public string Submode { get; set; } = "";

    public string RstSent { get; set; } = "";

    public string RstRcvd { get; set; } = "";

    public string Grid { get; set; } = "";

    public string Name { get; set; } = "";

    public string Qth { get; set; } = "";

    public string Comment { get; set; } = "";

    public string TxPwr { get; set; } = "";

    public string Country { get; set; } = "";

    public string Dxcc { get; set; } = "";

    public string Cont { get; set; } = "";

    public string Cqz { get; set; } = "";

    public string Ituz { get; set; } = "";

    public string Iota { get; set; } = "";

    public string Sota { get; set; } = "";

    public string Wwff { get; set; } = "";

    public string State { get; set; } = "";

    public string Cnty { get; set; } = "";

    public string Pota { get; set; } = "";

    /// <summary>
    /// Each flag is set on its own; nothing links a sent flag to its received flag.
    /// </summary>
    public bool Lotw { get; set; }

    public bool LotwSent { get; set; }

    public bool Eqsl { get; set; }

    public bool EqslSent { get; set; }

    public bool Clublog { get; set; }

    public bool Qrz { get; set; }

    public bool Card { get; set; }

    public string Action { get; set; } = "";
}
