using System.Globalization;

namespace SentinelLogBook.Core.Contest;

/// <summary>
/// The CQ WW RTTY exchange: RST, CQ zone and, for stations in the USA and Canada, the state or
/// province (everyone else sends "DX"). A Cabrillo QSO line carries both sides after the
/// station's call: RST zone QTH call RST zone QTH, then the transmitter number where asked for.
/// </summary>
public static class CqWwRttyExchange
{
    /// <summary>The 48 contiguous states and the Canadian provinces and territories: the W/VE multipliers.</summary>
    private static readonly HashSet<string> WveQth = new(StringComparer.OrdinalIgnoreCase)
    {
        "AL", "AZ", "AR", "CA", "CO", "CT", "DE", "FL", "GA", "ID", "IL", "IN", "IA", "KS", "KY", "LA", "ME", "MD",
        "MA", "MI", "MN", "MS", "MO", "MT", "NE", "NV", "NH", "NJ", "NM", "NY", "NC", "ND", "OH", "OK", "OR", "PA",
        "RI", "SC", "SD", "TN", "TX", "UT", "VT", "VA", "WA", "WV", "WI", "WY",
        "NB", "NS", "PE", "QC", "ON", "MB", "SK", "AB", "BC", "NL", "NT", "YT", "NU",
    };

    public static bool IsContest(string? id)
    {
        var key = new string((id ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return key == "CQWWRTTY";
    }

    public static bool IsWveQth(string? qth) => WveQth.Contains((qth ?? "").Trim());

    /// <summary>A zone 1 to 40 as two digits (5 gives "05"); "" for anything else.</summary>
    public static string PadZone(string? zone) =>
        int.TryParse((zone ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var z) && z is >= 1 and <= 40
            ? z.ToString("00", CultureInfo.InvariantCulture)
            : "";

    public static string CanonicalQth(string? qth) => (qth ?? "").Trim().ToUpperInvariant();

    /// <summary>The exchange text: "05 MA"; a zone that is no CQ zone is kept as given.</summary>
    public static string Combine(string zone, string qth)
    {
        var z = PadZone(zone);
        return $"{(z.Length > 0 ? z : zone.Trim())} {CanonicalQth(qth)}".Trim();
    }

    /// <summary>Whether the tokens after the station call hold both zone/QTH pairs: RST zone QTH call RST zone QTH [tx].</summary>
    public static bool LooksLike(string[] rest) =>
        rest.Length is 7 or 8
        && rest[0].All(char.IsDigit) && rest[4].All(char.IsDigit)
        && PadZone(rest[1]).Length > 0 && PadZone(rest[5]).Length > 0
        && (rest.Length == 7 || rest[7] is "0" or "1");

    public static (string SentRst, string SentZone, string SentQth, string Call, string RcvdRst, string RcvdZone, string RcvdQth, int? Tx)
        SplitRest(string[] rest)
    {
        string At(int i) => i < rest.Length ? rest[i] : "";
        int? tx = rest.Length >= 8 && int.TryParse(rest[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : null;
        return (At(0), PadZone(At(1)), CanonicalQth(At(2)), At(3).ToUpperInvariant(), At(4), PadZone(At(5)), CanonicalQth(At(6)), tx);
    }

    /// <summary>The transmitter number an ADIF record carries (APP_SENTINEL_TX), if any.</summary>
    public static int? ParseTransmitter(IReadOnlyDictionary<string, string> fields) =>
        fields.TryGetValue("APP_SENTINEL_TX", out var v)
        && int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tx) ? tx : null;

    /// <summary>One side's zone and QTH from an ADIF record: the exchange string first, then the
    /// zone and state fields; a side with no state or province sends "DX".</summary>
    public static (string Zone, string Qth) FromAdif(IReadOnlyDictionary<string, string> fields, bool sent)
    {
        string Get(string key) => fields.TryGetValue(key, out var v) ? v.Trim() : "";
        var text = sent ? (Get("STX_STRING") is { Length: > 0 } s ? s : Get("STX")) : (Get("SRX_STRING") is { Length: > 0 } r ? r : Get("SRX"));
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var zone = parts.Length > 0 ? PadZone(parts[0]) : "";
        var qth = parts.Length > 1 ? CanonicalQth(parts[1]) : "";
        if (zone.Length == 0) zone = PadZone(Get(sent ? "MY_CQ_ZONE" : "CQZ"));
        if (qth.Length == 0) qth = CanonicalQth(Get(sent ? "MY_STATE" : "STATE"));
        if (qth.Length == 0 && !sent) qth = CanonicalQth(Get("VE_PROV"));
        return (zone, IsWveQth(qth) ? qth : "DX");
    }

    /// <summary>The received side of a record.</summary>
    public static (string Zone, string Qth) FromAdif(IReadOnlyDictionary<string, string> fields) => FromAdif(fields, false);
}
