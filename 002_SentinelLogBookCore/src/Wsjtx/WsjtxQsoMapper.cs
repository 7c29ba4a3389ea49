using System.Globalization;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Radio;

namespace SentinelLogBook.Core.Wsjtx;

/// <summary>
/// The record WSJT-X announces when it writes a contact, mapped onto the ADIF
/// field names this app uses.
/// </summary>
public static class WsjtxQsoMapper
{
    /// <summary>The typed fields of a Logged datagram.</summary>
    internal static Dictionary<string, string> FromLogged(QtReader r)
    {
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Each field is read only while bytes remain, so a short datagram yields the fields
        // present and defaults for the rest.
        var dateOff = r.AtEnd ? DateTimeOffset.UtcNow : r.ReadDateTime();      // DateTimeOff
        Put(f, "CALL", r.AtEnd ? "" : r.ReadUtf8() ?? "");                    // DXCall
        Put(f, "GRIDSQUARE", r.AtEnd ? "" : r.ReadUtf8() ?? "");              // DXGrid
        var txFrequency = r.AtEnd ? 0UL : r.ReadU64();                     // TXFrequency
        Put(f, "MODE", r.AtEnd ? "" : r.ReadUtf8() ?? "");                    // Mode
        Put(f, "RST_SENT", r.AtEnd ? "" : r.ReadUtf8() ?? "");                // ReportSent
        Put(f, "RST_RCVD", r.AtEnd ? "" : r.ReadUtf8() ?? "");                // ReportReceived
        Put(f, "TX_PWR", r.AtEnd ? "" : r.ReadUtf8() ?? "");                  // TXPower
        Put(f, "COMMENT", r.AtEnd ? "" : r.ReadUtf8() ?? "");                 // Comments
        Put(f, "NAME", r.AtEnd ? "" : r.ReadUtf8() ?? "");                    // Name
        // Without a start time the end time is reused, so TIME_ON then equals TIME_OFF.
        var timeOff = r.AtEnd ? dateOff : r.ReadDateTime();                // DateTimeOn

        Put(f, "OPERATOR", r.AtEnd ? "" : r.ReadUtf8() ?? "");                // OpCall
        Put(f, "STATION_CALLSIGN", r.AtEnd ? "" : r.ReadUtf8() ?? "");        // MyCall
        Put(f, "MY_GRIDSQUARE", r.AtEnd ? "" : r.ReadUtf8() ?? "");           // MyGrid
        var exchangeSent = r.AtEnd ? "" : r.ReadUtf8() ?? "";                 // ExchangeSent
        // Both exchanges are read in wire order before PROP_MODE; they are stored afterwards, as
        // order there does not matter.
        var exchangeReceived = r.AtEnd ? "" : r.ReadUtf8() ?? "";

        Put(f, "PROP_MODE", r.AtEnd ? "" : r.ReadUtf8() ?? "");               // PropagationMode
        Put(f, "SRX_STRING", exchangeReceived);
        Put(f, "STX_STRING", exchangeSent);

        // "Logged at" (dateOff) is when the QSO ENDED; the field this app
        // treats as TIME_ON is when it BEGAN. Both are written down, end time too.
        Stamp(f, "QSO_DATE", "TIME_ON", timeOff);
        Put(f, "QSO_DATE_OFF", dateOff.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        Put(f, "TIME_OFF", dateOff.ToUniversalTime().ToString("HHmmss", CultureInfo.InvariantCulture));

        // Zero means no frequency; the upper bound of 300 GHz rejects implausible values before
        // the cast to long.
        if (txFrequency is > 0 and <= 300_000_000_000UL)
        {
            // WSJT-X sends the TX carrier in Hz (U64).
            var hz = (long)txFrequency;
            Put(f, "FREQ", Bands.HzToMhz(hz));
            // Hz divided by 1e6 gives MHz, e.g. 14074000 becomes 14.074.
            Put(f, "BAND", Bands.FromMhz(hz / 1e6));
        }

        return f;
    }

    /// <summary>
    /// An ADIF text parsed into the app's field-name map; only the first
    /// record is used.
    /// </summary>
    public static Dictionary<string, string> FromAdif(string? adif)
    {
        Dictionary<string, string> f = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(adif))
            return f;

        var doc = AdifCodec.Parse(adif);
        if (doc.Records.Count == 0)
            return f;

        // First record only: a later record in the same text must not
        // overwrite this one's time/band/comment.
        foreach (var (k, v) in doc.Records[0].AsDict())
            Put(f, k, v);

        // Some senders omit BAND and carry only the dial.
        if (!f.ContainsKey("BAND"))
            Put(f, "BAND", Bands.FromFreqField(Get(f, "FREQ")));

        return f;
    }

    /// <summary>QSO identity for this app's own dedup.</summary>
    public static string Identity(IReadOnlyDictionary<string, string> fields) =>
        AdifCodec.IdentityFromFields(fields);

    /// <summary>
    /// Coalescing key: call, band, mode and the logging station's callsign,
    /// without a time. This decides "same contact" for continuity, while the
    /// duplicate rule stays in <see cref="QsoDeduper"/>.
    /// </summary>
    public static string MergeKey(IReadOnlyDictionary<string, string> fields)
    {
        var call = Get(fields, "CALL").ToUpperInvariant();
        var band = Get(fields, "BAND").ToUpperInvariant();
        var mode = Get(fields, "MODE").ToUpperInvariant();
        var operatorCall = Get(fields, "STATION_CALLSIGN");
        // Falls back to the operator's call when the station callsign is missing.
        if (operatorCall.Length == 0)
            operatorCall = Get(fields, "OPERATOR");
        // Example: K1ABC, 20m, FT8, W1XYZ gives "K1ABC|20M|FT8|W1XYZ"; no time is included, so
        // repeats of one contact share a key.
        return $"{call}|{band}|{mode}|{operatorCall.ToUpperInvariant()}";
    }

    /// <summary>Call, band, mode and start time on one line, for messages and review.</summary>
    public static string Describe(IReadOnlyDictionary<string, string> fields)
    {
        var parts = new[]
        {
            Get(fields, "CALL"),
            Get(fields, "BAND"),
            Get(fields, "MODE"),
            Get(fields, "TIME_ON"),
        };

        return string.Join("  ", parts.Where(s => s.Length > 0));
    }

    private static void Stamp(Dictionary<string, string> fields, string dateKey, string timeKey, DateTimeOffset value)
    {
        var utc = value.ToUniversalTime();
        Put(fields, dateKey, utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        Put(fields, timeKey, utc.ToString("HHmmss", CultureInfo.InvariantCulture));
    }

    private static void Put(Dictionary<string, string> fields, string key, string? value)
    {
        // Blank values are never stored, so a missing field stays absent rather than empty and
        // later defaults apply.
        if (string.IsNullOrWhiteSpace(value))
            return;

        fields[key] = value.Trim();
    }

    private static string Get(IReadOnlyDictionary<string, string> fields, string key) =>
        fields.TryGetValue(key, out var v) ? v.Trim() : "";
}
