/*
 * Reads and writes ADIF log text and turns QSOs into field dictionaries, log rows and dedup keys.
 * Two tokenizers (ParseAdifRecords for raw field maps, ParseAdif for HamLogRow) walk the text tag
 * by tag and use FieldSpan to cut each value to its declared length. FieldsFrom and FieldsFromRow
 * project QSOs into ADIF field names, and Write serializes such maps with UTF-8 byte lengths so
 * both tokenizers read them back. QsoKey, KeyFor and IdempotencyKey hash call, date, time, band
 * and mode into one key, which MergeQsoLists uses to join local and remote rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Small ADIF 3.1.x reader/writer for interchange and portable log files. Unknown fields round-trip.
/// </summary>
public static class AdifIo
{
    /// <summary>
    /// A cheap sniff test: true when the text contains an end-of-record or end-of-header tag in any
    /// letter case; no field is parsed.
    /// </summary>
    public static bool LooksLikeAdif(string text)
        => !string.IsNullOrWhiteSpace(text) && (text.Contains("<EOR>", StringComparison.OrdinalIgnoreCase) || text.Contains("<EOH>", StringComparison.OrdinalIgnoreCase));

    /// <summary>Number of QSO records in ADIF text: one per &lt;EOR&gt;.</summary>
    public static int CountAdifQsos(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var count = 0;
        // Counts by searching a span and re-slicing past each hit, so no substrings are allocated;
        // the tag is matched case-insensitively and field values are not parsed.
        var rest = text.AsSpan();
        while (true)
        {
            var idx = rest.IndexOf("<EOR>".AsSpan(), StringComparison.OrdinalIgnoreCase);
            if (idx < 0) break;
            count++;
            // Skips the five characters of the matched tag so the next search starts after it; for
            // example "<eor><EOR>" gives 2.
            rest = rest[(idx + 5)..];
        }
        return count;
    }

    /// <summary>Parse ADIF3 text into ordered ADIF field dictionaries (one per &lt;EOR&gt;). Drops the header.</summary>
    public static List<Dictionary<string, string>> ParseAdifRecords(string text)
    {
        var result = new List<Dictionary<string, string>>();
        // Accumulates fields for the record being read; name lookups ignore case, and a repeated
        // field name keeps its last value.
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < text.Length)
        {
            var lt = text.IndexOf('<', i);
            if (lt < 0) break;
            var gt = text.IndexOf('>', lt + 1);
            if (gt < 0) break;
            var body = text[(lt + 1)..gt];
            i = gt + 1;
            // Everything collected before the end-of-header tag is header data, so it is discarded
            // instead of becoming a first record.
            if (body.Equals("EOH", StringComparison.OrdinalIgnoreCase)) { q.Clear(); continue; }
            if (body.Equals("EOR", StringComparison.OrdinalIgnoreCase))
            {
                // A copy is stored because q is cleared and reused; an end-of-record tag with no
                // fields before it adds nothing. Fields after the last end-of-record tag are never
                // added.
                if (q.Count > 0) result.Add(new Dictionary<string, string>(q, StringComparer.OrdinalIgnoreCase));
                q.Clear();
                continue;
            }
            var col = body.IndexOf(':');
            // Tags without a name before a colon (for example "<APP>" or "<:5>") are stepped over;
            // i has already moved past the tag.
            if (col <= 0) continue;
            var name = body[..col];
            var tail = body[(col + 1)..];
            var parts = tail.Split(':');
            // Only the length before any second colon is used, so a type indicator such as
            // "<FREQ:6:N>" is ignored; a non-numeric or negative length skips the tag.
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var len) || len < 0) continue;
            var span = FieldSpan(text, i, len);
            // A declared length that runs past the end of the text stops parsing, so the open
            // record is dropped.
            if (span < 0) break;
            q[name] = text.Substring(i, span).Trim();
            i += span;
        }
        return result;
    }

    // ADIF header/record lengths are byte counts (ADIF 3.1.4), but some writers count characters
    // instead. Measure the declared length as UTF-8 bytes; if that ends where the characters end or
    // the next token is a tag (or end of text), use it — otherwise fall back to characters.
    internal static int FieldSpan(string text, int start, int len)
    {
        // charEnd is where the value ends if the length counts characters, or -1 when that would
        // run past the text.
        var charEnd = start + len <= text.Length ? start + len : -1;
        var byteCount = 0;
        var k = start;
        while (k < text.Length && byteCount < len)
        {
            // A surrogate pair is measured as one unit so a 4-byte UTF-8 character is never split
            // into two invalid halves.
            var step = char.IsHighSurrogate(text[k]) && k + 1 < text.Length ? 2 : 1;
            byteCount += Encoding.UTF8.GetByteCount(text.AsSpan(k, step));
            k += step;
        }
        // Example with value "José" followed by a tag: a byte-counting writer declares 5, the loop
        // stops after 4 chars at 5 bytes, byteFits holds and the next token is a tag, so 4 is
        // returned. A char-counting writer declares 4; bytes reach 5, byteFits fails, charEnd is 4
        // chars on and a tag follows, so 4 is returned.
        var byteFits = byteCount == len;
        if (byteFits && charEnd == k) return len;            // byte ≡ char (ASCII or UTF-8)
        if (byteFits && NextIsTag(text, k)) return k - start; // bytes are UTF-8, decode in char count
        if (charEnd >= 0 && NextIsTag(text, charEnd)) return len; // Latin-1/char-counting writer
        // With no tag after either end, the byte reading wins when it fits exactly; otherwise the
        // character length is used, or -1 when it overruns the text.
        if (byteFits) return k - start;
        return charEnd < 0 ? -1 : len;
    }

    /// <summary>
    /// Whitespace such as line breaks between fields is allowed; the end of the text also counts as
    /// a tag boundary.
    /// </summary>
    private static bool NextIsTag(string text, int at)
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        return at >= text.Length || text[at] == '<';
    }

    public static string ReadAdifFile(string path)
    {
        // The byte-order mark is trimmed only on the UTF-8 path; the Latin-1 path returns the
        // bytes as they are.
        var data = File.ReadAllBytes(path);
        // ADIF is 7-bit ASCII by spec; many writers (Log4OM et al.) emit Latin-1 for the odd
        // accented name. Strict UTF-8 first; on an invalid sequence use Latin-1, which maps the
        // high bytes back to the chars the writer saw instead of mojibake replacement glyphs.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(data); }
    }


    /// <summary>Full ordered ADIF field set for a logged QSO (the ADIF model: every known column).</summary>
    public static Dictionary<string, string> FieldsFrom(LoggedQso qso, string fallbackCall, string fallbackGrid)
    {
        // A QSO with no start time is stamped with the current UTC time, so two calls can give
        // different dates and times.
        var when = qso.StartUtc == default ? DateTimeOffset.UtcNow : qso.StartUtc.ToUniversalTime();
        var freqKhz = qso.FreqHz / 1000.0;
        var band = LogEngineHost.BandName(freqKhz);
        // The dash that BandName returns is written as an empty band rather than as a band value.
        if (band == "—") band = "";
        // FREQ is in MHz with six decimals, for example 14074000 Hz gives "14.074000"; zero or
        // negative frequencies leave FREQ empty.
        var fMhz = qso.FreqHz / 1e6;
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CALL"] = qso.DxCall.Trim().ToUpperInvariant(),
            ["STATION_CALLSIGN"] = string.IsNullOrWhiteSpace(qso.MyCall) ? fallbackCall : qso.MyCall.Trim().ToUpperInvariant(),
            ["OPERATOR"] = string.IsNullOrWhiteSpace(qso.Operator) ? fallbackCall : qso.Operator.Trim().ToUpperInvariant(),
            ["QSO_DATE"] = when.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["TIME_ON"] = when.ToString("HHmmss", CultureInfo.InvariantCulture),
            ["BAND"] = band.ToUpperInvariant(),
            ["MODE"] = LogEngineHost.LogMode(string.IsNullOrWhiteSpace(qso.Mode) ? null : qso.Mode, qso.Submode),
            ["FREQ"] = fMhz > 0 ? fMhz.ToString("0.000000", CultureInfo.InvariantCulture) : "",
            ["RST_SENT"] = qso.RstSent,
            ["RST_RCVD"] = qso.RstRcvd,
            ["GRIDSQUARE"] = qso.DxGrid.Trim().ToUpperInvariant(),
            ["MY_GRIDSQUARE"] = string.IsNullOrWhiteSpace(qso.MyGrid) ? fallbackGrid : qso.MyGrid.Trim().ToUpperInvariant(),
            ["NAME"] = qso.Name,
            ["COMMENT"] = qso.Comments,
            ["TX_PWR"] = qso.TxPower
        };
        // The mode from LogMode is split again so that sub-modes become MODE plus SUBMODE, for
        // example FT4 becomes MFSK with SUBMODE FT4.
        var am = AdifMode(f["MODE"]);
        f["MODE"] = am.Mode;
        // When AdifMode gives no sub-mode but the mode is SSB, the QSO's own sub-mode is kept
        // upper-cased.
        if (am.Submode.Length > 0) f["SUBMODE"] = am.Submode;
        else if (am.Mode == "SSB" && qso.Submode.Trim() is { Length: > 0 } ssb) f["SUBMODE"] = ssb.ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(qso.Qth)) f["QTH"] = qso.Qth.Trim();
        if (!string.IsNullOrWhiteSpace(qso.PropMode)) f["PROP_MODE"] = qso.PropMode.Trim().ToUpperInvariant();
        // DISTANCE is added only for a positive whole-kilometre value; null or zero leaves the
        // field out.
        if (qso.DistanceKm is int km && km > 0) f["DISTANCE"] = km.ToString(CultureInfo.InvariantCulture);
        if (qso.EndUtc is DateTimeOffset end && end != default)
        {
            var e = end.ToUniversalTime();
            f["TIME_OFF"] = e.ToString("HHmmss", CultureInfo.InvariantCulture);
            // QSO_DATE_OFF is written only when the UTC end falls on a different calendar day than
            // the start, for example a contact spanning midnight.
            if (e.Date != when.Date) f["QSO_DATE_OFF"] = e.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }
        return f;
    }

    /// <summary>Sub-modes that aren't real ADIF modes collapse into MODE + SUBMODE (JS8 → MFSK/JS8).</summary>
    public static (string Mode, string Submode) AdifMode(string mode)
    {
        // Null becomes an empty string, so the result is ("", "") for null or blank input.
        var m = (mode ?? "").Trim().ToUpperInvariant();
        // Any mode starting with Q65, such as "Q65A", collapses to MFSK with SUBMODE Q65, dropping
        // the trailing letters.
        if (m.StartsWith("Q65", StringComparison.Ordinal)) return ("MFSK", "Q65");
        switch (m)
        {
            case "FT4": case "JS8": case "FST4": case "FST4W": return ("MFSK", m);
            case "USB": case "LSB": return ("SSB", m);
            // Reverse-sideband CW and RTTY variants map to the plain mode with no sub-mode.
            case "CWR": case "CW-R": return ("CW", "");
            case "RTTYR": case "RTTY-R": return ("RTTY", "");
        }
        return (m, "");
    }

    // One QSO per key (call + datetime + band + mode): a local row replaces the remote copy when the
    // remote has none under that key or the local row carries more callbook detail. Newest 80 are kept.
    public static List<HamLogRow> MergeQsoLists(IEnumerable<HamLogRow> local, IEnumerable<HamLogRow> remote)
    {
        var map = new Dictionary<string, HamLogRow>(StringComparer.OrdinalIgnoreCase);
        // Remote rows are loaded first; a later remote row with the same key overwrites an earlier
        // one.
        foreach (var r in remote ?? Array.Empty<HamLogRow>())
        {
            var k = QsoKey(r);
            if (k.Length > 0) map[k] = r;
        }
        foreach (var l in local ?? Array.Empty<HamLogRow>())
        {
            var k = QsoKey(l);
            if (k.Length == 0) continue;
            // A local row whose id is already a remote key is the same QSO: reuse that slot
            // instead of doubling the row.
            if (!map.ContainsKey(k) && !string.IsNullOrWhiteSpace(l.Id) && map.ContainsKey(l.Id)) k = l.Id;
            // A local row wins only with a strictly higher callbook score; on a tie the remote row
            // stays, for example local Name+Grid (2) against remote Name only (1) keeps the local
            // row.
            if (!map.TryGetValue(k, out var cur) || CallbookScore(l) > CallbookScore(cur)) map[k] = l;
        }
        // Ordering by start time descending and taking 80 drops older QSOs from the result.
        return map.Values.OrderByDescending(q => q.StartUtc).Take(80).ToList();
    }

    /// <summary>
    /// Counts how many of Name, Grid, Qth and Country are filled in, giving 0 to 4.
    /// </summary>
    private static int CallbookScore(HamLogRow q)
    {
        var s = 0;
        if (!string.IsNullOrWhiteSpace(q.Name)) s++;
        if (!string.IsNullOrWhiteSpace(q.Grid)) s++;
        if (!string.IsNullOrWhiteSpace(q.Qth)) s++;
        if (!string.IsNullOrWhiteSpace(q.Country)) s++;
        return s;
    }

    /// <summary>The log's QSO identity: call + UTC date/time + band + mode.</summary>
    public static string QsoKey(HamLogRow q)
    {
        // A row with no start time uses the current UTC time, so its key changes from call to
        // call.
        var when = q.StartUtc == default ? DateTimeOffset.UtcNow : q.StartUtc.ToUniversalTime();
        return IdempotencyKey(q.Call, when.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            when.ToString("HHmmss", CultureInfo.InvariantCulture), q.Band, KeyMode(q.Mode, q.Submode));
    }

    public static string KeyMode(string mode, string submode)
    {
        // With neither mode nor sub-mode the mode part is empty, so IdempotencyKey may leave out
        // the band/mode suffix entirely.
        if (string.IsNullOrWhiteSpace(mode) && string.IsNullOrWhiteSpace(submode)) return "";
        return LogEngineHost.LogMode(mode, submode).Trim().ToUpperInvariant();
    }

    /// <summary>Idempotency key computed from the ADIF-native fields of a record.</summary>
    public static string KeyFor(IReadOnlyDictionary<string, string> fields)
    {
        string Get(string k) => fields.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
        // A four-digit TIME_ON such as "1230" is padded to "123000" so the key matches keys built
        // from the six-digit times QsoKey formats.
        var t = Get("TIME_ON"); if (t.Length == 4) t += "00";
        return IdempotencyKey(Get("CALL"), Get("QSO_DATE"), t, Get("BAND"), KeyMode(Get("MODE"), Get("SUBMODE")));
    }

    // Projects a HamLogRow into ADIF-native fields.
    public static Dictionary<string, string> FieldsFromRow(HamLogRow q)
    {
        var when = q.StartUtc == default ? DateTimeOffset.UtcNow : q.StartUtc.ToUniversalTime();
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CALL"] = (q.Call ?? "").Trim().ToUpperInvariant(),
            ["STATION_CALLSIGN"] = q.Station ?? "", ["OPERATOR"] = q.Operator ?? "",
            ["QSO_DATE"] = when.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["TIME_ON"] = when.ToString("HHmmss", CultureInfo.InvariantCulture),
            ["BAND"] = q.Band ?? "", ["MODE"] = q.Mode ?? "", ["SUBMODE"] = q.Submode ?? "",
            ["FREQ"] = q.FreqMhz > 0 ? q.FreqMhz.ToString("0.000000", CultureInfo.InvariantCulture) : "",
            ["RST_SENT"] = q.RstSent ?? "", ["RST_RCVD"] = q.RstRcvd ?? "", ["GRIDSQUARE"] = q.Grid ?? "",
            ["NAME"] = q.Name ?? "", ["QTH"] = q.Qth ?? "", ["COMMENT"] = q.Comment ?? "", ["TX_PWR"] = q.TxPwr ?? "",
            ["COUNTRY"] = q.Country ?? "", ["DXCC"] = q.Dxcc ?? "", ["CONT"] = q.Cont ?? "",
            ["CQZ"] = q.Cqz ?? "", ["ITUZ"] = q.Ituz ?? "", ["IOTA"] = q.Iota ?? "",
            ["SOTA_REF"] = q.Sota ?? "", ["WWFF_REF"] = q.Wwff ?? "", ["STATE"] = q.State ?? "",
            ["CNTY"] = q.Cnty ?? "", ["POTA_REF"] = q.Pota ?? ""
        };
        // Only one LoTW flag is written: a received confirmation wins over sent; EqslSent has no
        // field here.
        if (q.Lotw) f["LOTW_QSL_RCVD"] = "Y"; else if (q.LotwSent) f["LOTW_QSL_SENT"] = "Y";
        if (q.Eqsl) f["EQSL_QSL_RCVD"] = "Y";
        return f;
    }

    /// <summary>Build a display/staging row from ADIF-native fields — the inverse of FieldsFromRow.</summary>
    public static HamLogRow RowFromFields(IReadOnlyDictionary<string, string> fields, string idem)
    {
        string G(string key) => fields.TryGetValue(key, out var v) ? (v ?? "").Trim() : "";

        var date = G("QSO_DATE");
        // A short TIME_ON is padded with zeros, for example "1230" becomes "123000".
        var time = G("TIME_ON").PadRight(6, '0');
        var when = DateTimeOffset.UtcNow;
        // The fields are parsed as UTC; a missing or malformed date or time leaves the current UTC
        // time in place.
        if (date.Length >= 8 && time.Length >= 6
            && DateTime.TryParseExact(date[..8] + time[..6], "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
            when = new DateTimeOffset(t, TimeSpan.Zero);
        // A FREQ that fails to parse leaves f as 0.
        double.TryParse(G("FREQ"), NumberStyles.Float, CultureInfo.InvariantCulture, out var f);
        var lotw = false; var lotwSent = false; var eqsl = false; var eqslSent = false;
        ApplyQslFlag(G("LOTW_QSL_RCVD"), ref lotw, ref lotwSent);
        var lotwSentOnly = false;
        // lotwSentOnly is a throwaway, so a value in LOTW_QSL_SENT can only mark the QSO as sent,
        // never as confirmed.
        ApplyQslFlag(G("LOTW_QSL_SENT"), ref lotwSentOnly, ref lotwSent);
        ApplyQslFlag(G("EQSL_QSL_RCVD"), ref eqsl, ref eqslSent);
        return new HamLogRow
        {
            Id = idem, Call = G("CALL").ToUpperInvariant(), Station = G("STATION_CALLSIGN"), Operator = G("OPERATOR"),
            StartUtc = when, Band = G("BAND"), Mode = G("MODE"), Submode = G("SUBMODE"),
            FreqMhz = f, RstSent = G("RST_SENT"), RstRcvd = G("RST_RCVD"), Grid = G("GRIDSQUARE").ToUpperInvariant(),
            Name = G("NAME"), Qth = G("QTH"), Comment = G("COMMENT"), TxPwr = G("TX_PWR"),
            Country = G("COUNTRY"), Dxcc = G("DXCC"), Cont = G("CONT"), Cqz = G("CQZ"),
            State = First(G("STATE"), G("VE_PROV")), Iota = G("IOTA"), Sota = G("SOTA_REF"), Wwff = G("WWFF_REF"),
            Pota = G("POTA_REF"), Action = "local",
            Lotw = lotw, LotwSent = lotwSent, Eqsl = eqsl, EqslSent = eqslSent
        };
    }

    /// <summary>Idempotency key = lowercase hex sha256 of CALL|QSO_DATE|TIME_ON, followed by |BAND|MODE
    /// when either of those is given. Callers pass only the values they have — a raw-ADIF upload with
    /// no band still dedups. Pure function of the arguments; no file state.</summary>
    public static string IdempotencyKey(string call, string qsoDate, string timeOn, string band = null, string mode = null)
    {
        // Call is trimmed and upper-cased, date and time are only trimmed, so their case and
        // format must already match between callers.
        var parts = new List<string>
        {
            (call ?? "").Trim().ToUpperInvariant(), (qsoDate ?? "").Trim(), (timeOn ?? "").Trim()
        };
        var bandKey = (band ?? "").Trim().ToUpperInvariant();
        var modeKey = (mode ?? "").Trim().ToUpperInvariant();
        // Band and mode are appended as a pair when either is non-empty, so a mode without a band
        // gives "CALL|DATE|TIME||MODE" and differs from a key with no band and mode.
        if (bandKey.Length > 0 || modeKey.Length > 0) { parts.Add(bandKey); parts.Add(modeKey); }
        // The result is always 64 lowercase hex characters from SHA-256 over the UTF-8 bytes of
        // the joined string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', parts)))).ToLowerInvariant();
    }

    /// <summary>Read ADIF3 QSO records: &lt;FIELD:len&gt;value; a missing BAND is derived from FREQ.
    /// Tokens are case-insensitive per ADIF spec (QSO_DATE and qso_date are equal).</summary>
    public static List<HamLogRow> ParseAdif(string text)
    {
        var rows = new List<HamLogRow>();
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < text.Length)
        {
            var lt = text.IndexOf('<', i);
            if (lt < 0) break;
            var gt = text.IndexOf('>', lt + 1);
            if (gt < 0) break;
            var body = text[(lt + 1)..gt];
            i = gt + 1;
            if (body.Equals("EOR", StringComparison.OrdinalIgnoreCase) || body.Equals("EOH", StringComparison.OrdinalIgnoreCase))
            {
                if (body.Equals("EOR", StringComparison.OrdinalIgnoreCase) && q.Count > 0)
                {
                    q.TryGetValue("CALL", out var call); q.TryGetValue("BAND", out var band);
                    q.TryGetValue("MODE", out var mode); q.TryGetValue("SUBMODE", out var sub);
                    q.TryGetValue("COUNTRY", out var country); q.TryGetValue("DXCC", out var dxcc);
                    q.TryGetValue("FREQ", out var freq); q.TryGetValue("GRIDSQUARE", out var grid);
                    q.TryGetValue("RST_SENT", out var rs); q.TryGetValue("RST_RCVD", out var rr);
                    q.TryGetValue("NAME", out var name); q.TryGetValue("QTH", out var qth);
                    q.TryGetValue("COMMENT", out var comment); q.TryGetValue("TX_PWR", out var pwr);
                    q.TryGetValue("POTA_REF", out var pota); q.TryGetValue("SOTA_REF", out var sota);
                    q.TryGetValue("WWFF_REF", out var wwff);
                    // IOTA_REF is preferred; the plain IOTA field is read only when IOTA_REF is
                    // absent or empty.
                    q.TryGetValue("IOTA_REF", out var iota); if (string.IsNullOrEmpty(iota)) q.TryGetValue("IOTA", out iota);
                    q.TryGetValue("QSO_DATE", out var date); q.TryGetValue("TIME_ON", out var time);
                    q.TryGetValue("CQZ", out var cqz); q.TryGetValue("CONT", out var cont); q.TryGetValue("STATE", out var state);
                    if (string.IsNullOrEmpty(state)) q.TryGetValue("VE_PROV", out state); // Canada
                    q.TryGetValue("LOTW_QSL_RCVD", out var lotwRaw); q.TryGetValue("EQSL_QSL_RCVD", out var eqslRaw);
                    q.TryGetValue("LOTW_QSL_SENT", out var lotwSentRaw);
                    // FREQ is in MHz and BandName takes kHz, so 7.074 becomes 7074 for the lookup;
                    // an unparseable FREQ leaves the band empty.
                    if (string.IsNullOrEmpty(band) && double.TryParse(freq, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz)) band = LogEngineHost.BandName(mhz * 1000);
                    var when = DateTimeOffset.UtcNow;
                    var date8 = (date ?? "").Trim();
                    // A missing TIME_ON pads to "000000", so a record with only a date is placed
                    // at midnight UTC.
                    var t6 = (time ?? "").Trim().PadRight(6, '0');
                    if (date8.Length >= 8 && t6.Length >= 6
                        && DateTime.TryParseExact(date8[..8] + t6[..6], "yyyyMMddHHmmss",
                            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                        when = new DateTimeOffset(t, TimeSpan.Zero);
                    var lotw = false; var lotwSent = false; var eqsl = false; var eqslSent = false;
                    ApplyQslFlag(lotwRaw ?? "", ref lotw, ref lotwSent);
                    var lotwSentOnly = false;
                    // As in RowFromFields, LOTW_QSL_SENT can only set the sent flag; the first ref
                    // argument is discarded.
                    ApplyQslFlag(lotwSentRaw ?? "", ref lotwSentOnly, ref lotwSent);
                    ApplyQslFlag(eqslRaw ?? "", ref eqsl, ref eqslSent);
                    rows.Add(new HamLogRow
                    {
                        Call = (call ?? "").ToUpperInvariant(), StartUtc = when, Band = band ?? "",
                        Mode = LogEngineHost.LogMode(mode, sub), Submode = (sub ?? "").Trim().ToUpperInvariant(),
                        Country = country ?? "", Dxcc = dxcc ?? "", Cont = (cont ?? "").ToUpperInvariant(), Cqz = cqz ?? "",
                        State = (state ?? "").ToUpperInvariant(),
                        FreqMhz = double.TryParse(freq, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0,
                        Grid = (grid ?? "").ToUpperInvariant(), RstSent = rs ?? "", RstRcvd = rr ?? "",
                        Name = name ?? "", Qth = qth ?? "", Comment = comment ?? "", TxPwr = pwr ?? "",
                        Pota = pota ?? "", Iota = iota ?? "", Sota = sota ?? "", Wwff = wwff ?? "",
                        Lotw = lotw, LotwSent = lotwSent, Eqsl = eqsl, EqslSent = eqslSent
                    });
                    q.Clear();
                }
                continue;
            }
            var colon = body.IndexOf(':');
            if (colon <= 0) continue;
            var name2 = body[..colon];
            var tail = body[(colon + 1)..];
            var parts = tail.Split(':');
            // Length parsing follows the same rules as ParseAdifRecords: a type indicator after a
            // second colon is ignored and bad lengths skip the tag.
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var len) || len < 0) continue;
            // The declared length is measured through FieldSpan, as in ParseAdifRecords.
            var span = FieldSpan(text, i, len);
            if (span < 0) break;
            // Values are trimmed, so leading or trailing spaces inside a declared length are lost.
            q[name2] = text.Substring(i, span).Trim();
            i += span;
        }
        return rows;
    }

    public static void ApplyQslFlag(string raw, ref bool confirmed, ref bool sent)
    {
        var v = (raw ?? "").Trim();
        if (v.Length == 0) return;
        // Only the exact spellings "true" and "True" are accepted here; other casings fall through
        // to the upper-cased checks, where they match nothing.
        if (v == "true" || v == "True") { confirmed = true; sent = true; return; }
        var u = v.ToUpperInvariant();
        // A confirmation implies it was also sent, so both flags are set.
        if (u == "Y" || u == "YES" || u == "CONFIRMED" || u == "VERIFIED" || u == "RECEIVED") { confirmed = true; sent = true; return; }
        // Unrecognized values such as "N" change nothing, and flags are only ever set true, never
        // cleared.
        if (u == "S" || u == "SENT" || u == "UPLOADED" || u == "ACCEPTED" || u == "V") sent = true;
    }

    /// <summary>Write ADIF3 for the given records. stationCallsign feeds STATION_CALLSIGN.</summary>
    public static string Write(string path, IEnumerable<Dictionary<string, string>> packs, string stationCallsign)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ADIF 3.1.4 export from Ham Console local log.");
        sb.Append("<ADIF_VER:5>3.1.4");
        // PROGRAMID and PROGRAMVERSION lengths use character counts of those strings.
        sb.Append("<PROGRAMID:").Append(LogEngineHost.Name.Length).Append('>').Append(LogEngineHost.Name);
        sb.Append("<PROGRAMVERSION:").Append(LogEngineHost.Version.Length).Append('>').Append(LogEngineHost.Version);
        sb.AppendLine("<EOH>");
        foreach (var f in packs)
        {
            // The caller's dictionaries are changed in place: STATION_CALLSIGN is added to any
            // record that lacks it.
            if (!f.ContainsKey("STATION_CALLSIGN") && !string.IsNullOrWhiteSpace(stationCallsign))
                f["STATION_CALLSIGN"] = stationCallsign.Trim().ToUpperInvariant();
            foreach (var kv in f)
            {
                var v = (kv.Value ?? "").Trim();
                if (v.Length == 0) continue;
                // Empty values are skipped, and the length is the UTF-8 byte count, for example
                // "José" is written as "<NAME:5>José", which FieldSpan reads back as four
                // characters.
                sb.Append('<').Append(kv.Key.ToUpperInvariant()).Append(':').Append(Encoding.UTF8.GetByteCount(v)).Append('>').Append(v);
            }
            sb.AppendLine("<EOR>");
        }
        // The target folder is created first so writing to a new path does not fail on a missing
        // directory.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // UTF-8 is written without a byte-order mark, so the file begins with the text header
        // line.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        return path;
    }



    /// <summary>
    /// Returns a unless it is null, empty or whitespace, otherwise b as it is.
    /// </summary>
    private static string First(string a, string b) => !string.IsNullOrWhiteSpace(a) ? a : b;
}
