/*
 * Holds a fixed catalogue of the contests the logbook knows, one immutable record per contest,
 * exposed as a single static array for callers to read or search.
 */
namespace SentinelLogBook.Core.Contest;

/// <summary>
/// Each definition pairs an ADIF contest identifier and a Cabrillo contest name with a display
/// name, a tag for the kind of exchange, and the sponsoring organisation.
/// </summary>
public sealed record ContestDef(string AdifId, string CabrilloName, string Name, string ExchangeKind, string Sponsor);

public static class ContestSeed
{
    /// <summary>
    /// Fifteen entries, grouped by sponsor, and in each one the ADIF id and Cabrillo name hold the
    /// same string. ExchangeKind uses exactly four tags: cq_zone, serial, class_section and custom.
    /// </summary>
    public static readonly ContestDef[] All =
    [
        new("CQ-WW-CW",       "CQ-WW-CW",       "CQ WW DX Contest (CW)",    "cq_zone", "CQ/WWROF"),
        new("CQ-WW-SSB",      "CQ-WW-SSB",      "CQ WW DX Contest (SSB)",   "cq_zone", "CQ/WWROF"),
        new("CQ-WW-RTTY",     "CQ-WW-RTTY",     "CQ WW DX RTTY Contest",    "cq_zone", "CQ/WWROF"),
        new("CQ-WPX-CW",      "CQ-WPX-CW",      "CQ WPX Contest (CW)",      "serial",  "CQ/WWROF"),
        new("CQ-WPX-SSB",     "CQ-WPX-SSB",     "CQ WPX Contest (SSB)",     "serial",  "CQ/WWROF"),
        new("CQ-WPX-RTTY",    "CQ-WPX-RTTY",    "CQ WPX RTTY Contest",      "serial",  "CQ/WWROF"),
        new("ARRL-DX-CW",     "ARRL-DX-CW",     "ARRL DX Contest (CW)",     "custom",  "ARRL"),
        new("ARRL-DX-SSB",    "ARRL-DX-SSB",    "ARRL DX Contest (SSB)",    "custom",  "ARRL"),
        new("ARRL-SS-CW",     "ARRL-SS-CW",     "ARRL Sweepstakes (CW)",    "serial",  "ARRL"),
        new("ARRL-SS-SSB",    "ARRL-SS-SSB",    "ARRL Sweepstakes (SSB)",   "serial",  "ARRL"),
        new("ARRL-FIELD-DAY", "ARRL-FIELD-DAY", "ARRL Field Day",           "class_section", "ARRL"),
        new("IARU-HF",        "IARU-HF",        "IARU HF World Championship","custom", "IARU"),
        new("WAE-DX-CW",      "WAE-DX-CW",      "DARC WAE DX (CW)",         "serial",  "DARC"),
        new("WAE-DX-SSB",     "WAE-DX-SSB",     "DARC WAE DX (SSB)",        "serial",  "DARC"),
        new("RSGB-IOTA",      "RSGB-IOTA",      "RSGB IOTA Contest",        "custom",  "RSGB"),
    ];
}
