/*
 * Data shapes for ADIF QSO records: AdifQsoSnapshot carries one contact as typed properties, with
 * lists of AdifConfirmation and AdifProgramRef entries and a Raw dictionary for the remaining
 * key/value pairs, while AdifAnalysis holds four counts. The properties are init-only or
 * positional, so they are set at construction, though the contents of Raw stay mutable.
 */
namespace SentinelLogBook.Core.Adif;

/// <summary>
/// Uitgewerkt QSO — ADIF-velden worden hier naar typed properties uitgepakt.
/// </summary>
public sealed class AdifQsoSnapshot
{
    public Guid Id { get; init; }
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset? EndUtc { get; init; }
    /// <summary>
    /// Nullable numbers keep an absent value apart from zero, while the string properties below
    /// default to empty strings rather than null.
    /// </summary>
    public long? FreqHz { get; init; }
    public long? FreqRxHz { get; init; }
    public double? TxPwrW { get; init; }
    public int? Dxcc { get; init; }
    public int? Cqz { get; init; }
    public int? Ituz { get; init; }
    public int? TransmitterId { get; init; }
    /// <summary>
    /// Not nullable, so an unset value reads as false.
    /// </summary>
    public bool XQso { get; init; }
    public string Call { get; init; } = "";
    public string StationCallsign { get; init; } = "";
    public string OperatorCall { get; init; } = "";
    public string Band { get; init; } = "";
    public string BandRx { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Submode { get; init; } = "";
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public string PropMode { get; init; } = "";
    public string SatName { get; init; } = "";
    public string SatMode { get; init; } = "";
    public string Comment { get; init; } = "";
    public string Name { get; init; } = "";
    public string Qth { get; init; } = "";
    public string Country { get; init; } = "";
    public string Cont { get; init; } = "";
    public string State { get; init; } = "";
    public string Cnty { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check, just like
    /// Confirmations and ProgramRefs.
    /// </summary>
    public IReadOnlyList<string> Grids { get; init; } = Array.Empty<string>();
    public string Iota { get; init; } = "";
    public string Pfx { get; init; } = "";
    public string Stx { get; init; } = "";
    public string Srx { get; init; } = "";
    public string StxString { get; init; } = "";
    public string SrxString { get; init; } = "";
    public IReadOnlyList<AdifConfirmation> Confirmations { get; init; } = Array.Empty<AdifConfirmation>();
    public IReadOnlyList<AdifProgramRef> ProgramRefs { get; init; } = Array.Empty<AdifProgramRef>();
    /// <summary>Overige ruwe key/value paren (sleutels hoofdletterongevoelig).</summary>
    public Dictionary<string, string> Raw { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Only Channel and Status are required, and every other field defaults to an empty string. As a
/// record, two confirmations with equal fields compare as equal.
/// </summary>
public sealed record AdifConfirmation(
    string Channel,
    string Status,
    string RemoteId = "",
    string QslRDate = "",
    string QslSDate = "",
    string CreditGranted = "",
    string AppLotw2xQsl = "",
    string EqslAg = "");

public sealed record AdifProgramRef(string Program, string Role, string Ref);

/// <summary>
/// A plain holder of counts, and its constructor does no checking between Records, Unique,
/// Duplicates and Invalid.
/// </summary>
public sealed record AdifAnalysis(
    int Records,
    int Unique,
    int Duplicates,
    int Invalid);
