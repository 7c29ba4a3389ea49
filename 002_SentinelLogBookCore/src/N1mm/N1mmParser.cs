/*
 * Turns one N1MM Logger+ UDP datagram into a list of ADIF-keyed field dictionaries. ParseUdp
 * chooses a path from the text: text starting with '<' that mentions "contact" goes to ParseXml
 * and yields at most one record. Other text with '<' and an EOR or CALL: marker is parsed as ADIF
 * by AdifCodec. Anything else, including blank input, gives an empty list. ParseXml renames N1MM
 * element names to ADIF fields and adds _N1MM_ keys for the action, id and old call/timestamp.
 * Band and FREQ both come from the rxfreq value (or txfreq), scaled by N1mmFreqMhz.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Radio;

namespace SentinelLogBook.Core.N1mm;

/// <summary>
/// Decodes the N1MM Logger+ broadcast datagrams SentinelLogBook understands: &lt;contactinfo&gt;,
/// &lt;contactreplace&gt; and &lt;contactdelete&gt; XML, plus &lt;EOR&gt;-terminated ADIF.
/// </summary>
public static class N1mmParser
{
    public static List<Dictionary<string, string>> ParseUdp(ReadOnlySpan<byte> raw)
        => ParseUdp(System.Text.Encoding.UTF8.GetString(raw));

    public static List<Dictionary<string, string>> ParseUdp(string text)
    {
        var s = text.Trim();
        if (s.Length == 0) return new List<Dictionary<string, string>>();
        // The XML test runs first, so an XML contact packet is never handed to the ADIF parser.
        if (s.StartsWith('<') && s.Contains("contact", StringComparison.OrdinalIgnoreCase))
            return ParseXml(s) is { } one ? new List<Dictionary<string, string>> { one } : new List<Dictionary<string, string>>();
        if (s.Contains('<') && (s.Contains("EOR", StringComparison.OrdinalIgnoreCase)
                                || s.Contains("CALL:", StringComparison.OrdinalIgnoreCase)))
        {
            // When the text has no <EOH>, one is put in front so that, under ADIF's header rule,
            // all of its fields are read as records and not as a header.
            var adif = s.Contains("<EOH>", StringComparison.OrdinalIgnoreCase) ? s : "<EOH>\n" + s;
            return AdifCodec.Parse(adif).Records.Select(r => r.AsDict()).ToList();
        }
        return new List<Dictionary<string, string>>();
    }

    public static Dictionary<string, string>? ParseXml(string xml)
    {
        XElement doc;
        try
        {
            using var sr = new StringReader(xml);
            // With DTDs prohibited, malformed input and input carrying a DTD both raise
            // XmlException, and that is reported as null.
            using var reader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            doc = XElement.Load(reader);
        }
        catch (XmlException) { return null; }

        string root = Local(doc);
        // A root that is not a contact element is treated as a wrapper, and only its first direct
        // contact child is used; deeper nesting is not searched.
        if (root is not ("contactinfo" or "contactreplace" or "contactdelete"))
        {
            var inner = doc.Elements().FirstOrDefault(e => Local(e) is "contactinfo" or "contactreplace" or "contactdelete");
            if (inner == null) return null;
            doc = inner; root = Local(doc);
        }
        // Keys are lowercased local names, so two child elements with the same name make
        // ToDictionary throw ArgumentException, which is not caught here.
        var data = doc.Elements().ToDictionary(Local, e => (e.Value ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

        string action = root == "contactdelete" ? "delete" : "upsert";
        string call = (Get(data, "call") ?? "").ToUpperInvariant();
        // A delete may arrive without a call and is still returned, so it can be matched by
        // _N1MM_ID or the old call and timestamp.
        if (call.Length == 0 && action != "delete") return null;

        var ts = ParseTs(Get(data, "timestamp"));
        string rx = Get(data, "rxfreq") ?? Get(data, "txfreq") ?? "";
        string? band = N1mmBand(Get(data, "band"), rx);
        var (mode, submode) = Modes.Normalize(Get(data, "mode"));

        var rec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CALL"] = call,
            ["STATION_CALLSIGN"] = (Get(data, "mycall") ?? Get(data, "stationprefix") ?? "").ToUpperInvariant(),
            ["OPERATOR"] = (Get(data, "operator") ?? "").ToUpperInvariant(),
            ["QSO_DATE"] = ts?.ToString("yyyyMMdd") ?? "",
            ["TIME_ON"] = ts?.ToString("HHmmss") ?? "",
            ["BAND"] = band!,
            ["MODE"] = mode!,
            ["SUBMODE"] = submode!,
            ["RST_SENT"] = Get(data, "snt") ?? "",
            ["RST_RCVD"] = Get(data, "rcv") ?? "",
            ["GRIDSQUARE"] = (Get(data, "gridsquare") ?? "").ToUpperInvariant(),
            ["NAME"] = Get(data, "name") ?? "",
            ["QTH"] = Get(data, "qth") ?? "",
            ["COMMENT"] = Get(data, "comment") ?? "",
            ["TX_PWR"] = Get(data, "power") ?? "",
            ["CONTEST_ID"] = (Get(data, "contestname") ?? "").ToUpperInvariant(),
            ["STX"] = Get(data, "sntnr") ?? "",
            ["SRX"] = Get(data, "rcvnr") ?? "",
            ["STX_STRING"] = Get(data, "sentexchange") ?? "",
            ["SRX_STRING"] = Get(data, "exchange1") ?? Get(data, "exchangel") ?? Get(data, "section") ?? "",
            ["CQZ"] = Get(data, "zone") ?? "",
            ["_N1MM_ACTION"] = action,
            ["_N1MM_ID"] = Get(data, "id") ?? "",
            ["_N1MM_OLD_CALL"] = (Get(data, "oldcall") ?? "").ToUpperInvariant(),
            ["_N1MM_OLD_TIMESTAMP"] = Get(data, "oldtimestamp") ?? "",
        };
        // Put only adds a field when its value is non-blank, so these optional keys are either
        // absent or carry real text.
        Put(rec, "PRECEDENCE", Get(data, "prec"));
        Put(rec, "CHECK", Get(data, "ck"));
        Put(rec, "ARRL_SECT", Get(data, "sect") ?? Get(data, "section"));
        Put(rec, "CLASS", Get(data, "class"));
        Put(rec, "APP_N1MM_MISCTEXT", Get(data, "misctext"));
        Put(rec, "APP_N1MM_POINTS", Get(data, "points"));
        Put(rec, "APP_N1MM_ISRUN", Get(data, "isrunqso"));
        Put(rec, "APP_N1MM_STATIONNAME", Get(data, "stationname"));
        Put(rec, "APP_N1MM_NETBIOS", Get(data, "netbiosname"));
        // The run1run2 value is shifted to a zero-based transmitter: "1" becomes "0", "2" becomes
        // "1", and "0" stays "0". Any other value adds no key.
        if (MapTransmitter(Get(data, "run1run2")) is { } tx) rec["APP_SENTINEL_TX"] = tx;
        // Only the exact strings "0", "false" and "False" mark a QSO as unclaimed. A missing
        // isclaimedqso element leaves the flag off.
        if (IsUnclaimed(Get(data, "isclaimedqso"))) rec["APP_SENTINEL_XQSO"] = "Y";
        if (N1mmFreqMhz(rx) is { } mhz)
            rec["FREQ"] = mhz.ToString("0.#####", CultureInfo.InvariantCulture);
        return rec;
    }

    private static string? MapTransmitter(string? run1run2)
    {
        var v = (run1run2 ?? "").Trim();
        return v == "1" ? "0" : v == "2" ? "1" : (v == "0" || v == "1") ? v : null;
    }

    private static bool IsUnclaimed(string? isClaimed) => isClaimed is "0" or "false" or "False";

    private static string Local(XElement e) => e.Name.LocalName.ToLowerInvariant();

    private static string? Get(Dictionary<string, string> data, string key) => data.TryGetValue(key, out var v) ? v : null;

    private static void Put(Dictionary<string, string> rec, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) rec[key] = value;
    }

    /// <summary>Parse N1MM's timestamp (yyyy-MM-dd HH:mm:ss[.fff], UTC by convention).</summary>
    private static DateTimeOffset? ParseTs(string? timestamp)
    {
        if (string.IsNullOrWhiteSpace(timestamp)) return null;
        // A 'T' separator is replaced by a space. Both UTC styles are set, so the parsed time
        // stays in UTC and is not shifted by the local zone.
        return DateTime.TryParse(timestamp.Trim().Replace('T', ' '), CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)
            ? new DateTimeOffset(dt, TimeSpan.Zero) : null;
    }

    /// <summary>Use the band field when it normalizes to a band name, otherwise derive it from the frequency.</summary>
    private static string? N1mmBand(string? band, string? rx)
    {
        var norm = Bands.Normalize(band);
        // A normalized band is kept only when it ends in 'M'. Otherwise a parseable frequency
        // decides the band, and failing that the normalized value is returned as it is.
        if (norm is { Length: > 0 } && norm.EndsWith('M')) return norm;
        if (N1mmFreqMhz(rx) is { } mhz) return Bands.FromMhz(mhz);
        return norm;
    }

    private static double? N1mmFreqMhz(string? rx)
    {
        if (string.IsNullOrWhiteSpace(rx) || !double.TryParse(rx, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return null;
        // Values are scaled by their size: 1402550 is above 10000, so it becomes 14.0255. 3500
        // lies between 1000 and 10000, so it becomes 3.5. 7.1 passes through unchanged.
        if (d > 10000) return d / 100000.0;
        if (d > 1000) return d / 1000.0;
        return d;
    }
}
