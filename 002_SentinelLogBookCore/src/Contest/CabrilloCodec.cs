using System.Globalization;
using System.Text;
using SentinelLogBook.Core.Adif;
using SentinelLogBook.Core.Identity;
using SentinelLogBook.Core.Radio;

namespace SentinelLogBook.Core.Contest;

public sealed class CabrilloLog
{
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Soapbox { get; } = new();
    /// <summary>Each QSO: flat field dictionary (X_QSO, RAW, FREQ, MO, DATE, TIME, MYCALL, REST, THEIRCALL).</summary>
    public List<Dictionary<string, string>> Qsos { get; } = new();
}

public static class CabrilloCodec
{
    /// <summary>
    /// Reads a Cabrillo log line by line: QSO and X-QSO lines become QSO rows, SOAPBOX lines are
    /// collected, every other tagged line is kept as a header.
    /// </summary>
    public static CabrilloLog Parse(string text)
    {
        var log = new CabrilloLog();
        // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files; null text yields an
        // empty log.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Lines without a colon carry no tag and are dropped.
            if (string.IsNullOrWhiteSpace(line) || !line.Contains(':')) continue;
            // Only the first colon splits tag from value, so a value may itself contain colons.
            var idx = line.IndexOf(':');
            var tag = line[..idx].Trim().ToUpperInvariant();
            var value = line[(idx + 1)..].Trim();

            if (tag == "QSO" || tag == "X-QSO")
                log.Qsos.Add(ParseQso(value, tag == "X-QSO"));
            else if (tag == "SOAPBOX") log.Soapbox.Add(value);
            else log.Headers[tag] = value;
        }
        return log;
    }

    /// <summary>Converts a Cabrillo log to ADIF.</summary>
    public static string ToAdif(string cabrillo, string? contestId = null)
    {
        var log = Parse(cabrillo);
        // An explicit contest id wins over the file's CONTEST header; with neither, rows get an
        // empty CONTEST_ID.
        var contest = contestId ?? (log.Headers.TryGetValue("CONTEST", out var c) ? c : "");
        var my = log.Headers.TryGetValue("CALLSIGN", out var cs) ? cs : "";
        return AdifCodec.Serialize(log.Qsos.Select(q => CabrilloQsoToAdif(q, contest, my)));
    }

    public static string FromAdif(
        string adif,
        string contestName,
        string callsign,
        string categoryOperator = "SINGLE-OP",
        string categoryBand = "ALL",
        string? categoryPower = null,
        string? categoryMode = null,
        int? claimedScore = null,
        string? club = null,
        string? name = null,
        string? address = null,
        string? operators = null,
        string? location = null,
        string? categoryAssisted = null,
        string? categoryStation = null,
        string? categoryTransmitter = null,
        string? categoryOverlay = null,
        string? email = null,
        string? gridLocator = null)
    {
        return FromAdif(adif, contestName, callsign, new CabrilloExportOptions
        {
            CategoryOperator = string.IsNullOrWhiteSpace(categoryOperator) ? "SINGLE-OP" : categoryOperator,
            CategoryBand = string.IsNullOrWhiteSpace(categoryBand) ? "ALL" : categoryBand,
            CategoryPower = categoryPower,
            CategoryMode = categoryMode,
            ClaimedScore = claimedScore,
            Club = club,
            Name = name,
            Address = address,
            Operators = operators,
            Location = location,
            CategoryAssisted = categoryAssisted,
            CategoryStation = categoryStation,
            CategoryTransmitter = categoryTransmitter,
            CategoryOverlay = categoryOverlay,
            Email = email,
            GridLocator = gridLocator
        });
    }

    /// <summary>
    /// Options-bag overload. For the CQ WW RTTY contest each QSO is written with the zone/QTH
    /// exchange, and a declared sent zone fills in rows that carry no sent exchange of their own.
    /// </summary>
    public static string FromAdif(string adif, string contestName, string callsign, CabrilloExportOptions options)
    {
        // Without an operator list, the log's own callsign is written as OPERATORS.
        var operators = string.IsNullOrWhiteSpace(options.Operators) ? callsign : options.Operators!;
        var doc = AdifCodec.Parse(adif);
        var qsoLines = new List<string>();
        var qsoModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This choice fixes the line layout for every QSO in the file.
        var wantZoneTx = CqWwRttyExchange.IsContest(contestName);
        // CATEGORY-TRANSMITTER decides whether the per-QSO transmitter column is written.
        var wantTransmitterColumn = WantsTransmitterColumn(options.CategoryTransmitter);

        foreach (var r in doc.Records)
        {
            var rec = new Dictionary<string, string>(r.AsDict(), StringComparer.OrdinalIgnoreCase);

            // The declared sent zone + QTH (default "DX") is used only when the row has no
            // STX_STRING/STX of its own.
            if (wantZoneTx
                && string.IsNullOrWhiteSpace(First(rec, "STX_STRING", "STX"))
                && !string.IsNullOrWhiteSpace(options.SentZone))
                rec["STX_STRING"] = CqWwRttyExchange.Combine(options.SentZone!, options.SentQth ?? "DX");

            // A row with an unreadable date or time is stamped with the export time rather than
            // dropped.
            var start = AdifCodec.ParseDateTime(Get(rec, "QSO_DATE"), Get(rec, "TIME_ON")) ?? DateTimeOffset.UtcNow;
            var abbrev = Radio.Modes.Cabrillo(Get(rec, "MODE"), Get(rec, "SUBMODE"));
            // Collected modes feed CATEGORY-MODE when no mode is declared.
            qsoModes.Add(abbrev);
            var freq = CabrilloFreq(Get(rec, "FREQ"), Get(rec, "BAND"));
            var tag = Get(rec, "APP_SENTINEL_XQSO") == "Y" ? "X-QSO" : "QSO";

            // The station call on each row comes from the record, falling back to the log callsign
            // only when both fields are blank.
            var myCall = First(rec, "STATION_CALLSIGN", "OPERATOR");
            if (string.IsNullOrEmpty(myCall)) myCall = callsign;

            qsoLines.Add(wantZoneTx
                ? FormatCqWwRttyQso(tag, freq, abbrev, start, myCall, Get(rec, "CALL"), rec, wantTransmitterColumn)
                : FormatGenericQso(tag, freq, abbrev, start, myCall, rec));
        }

        var sb = new StringBuilder();
        // Headers are written before QSO lines, and END-OF-LOG closes the file, as the Cabrillo
        // layout requires.
        sb.AppendLine("START-OF-LOG: 3.0");
        sb.AppendLine("CREATED-BY: Sentinel LogBook 1.5.74");
        sb.AppendLine($"CONTEST: {contestName}");
        sb.AppendLine($"CALLSIGN: {callsign}");
        if (!string.IsNullOrWhiteSpace(options.Location)) sb.AppendLine($"LOCATION: {options.Location!.Trim()}");
        if (!string.IsNullOrWhiteSpace(operators)) sb.AppendLine($"OPERATORS: {operators}");
        if (!string.IsNullOrWhiteSpace(options.CategoryOperator)) sb.AppendLine($"CATEGORY-OPERATOR: {options.CategoryOperator}");
        if (!string.IsNullOrWhiteSpace(options.CategoryAssisted)) sb.AppendLine($"CATEGORY-ASSISTED: {options.CategoryAssisted}");
        if (!string.IsNullOrWhiteSpace(options.CategoryBand)) sb.AppendLine($"CATEGORY-BAND: {options.CategoryBand}");
        if (!string.IsNullOrWhiteSpace(options.CategoryPower)) sb.AppendLine($"CATEGORY-POWER: {options.CategoryPower}");
        // A declared mode overrides the derived one even when the QSOs disagree.
        var category = string.IsNullOrWhiteSpace(options.CategoryMode) ? CategoryModeOf(qsoModes) : options.CategoryMode;
        if (!string.IsNullOrWhiteSpace(category)) sb.AppendLine($"CATEGORY-MODE: {category}");
        if (!string.IsNullOrWhiteSpace(options.CategoryTransmitter)) sb.AppendLine($"CATEGORY-TRANSMITTER: {options.CategoryTransmitter}");
        if (!string.IsNullOrWhiteSpace(options.CategoryStation)) sb.AppendLine($"CATEGORY-STATION: {options.CategoryStation}");
        if (!string.IsNullOrWhiteSpace(options.CategoryOverlay)) sb.AppendLine($"CATEGORY-OVERLAY: {options.CategoryOverlay}");
        if (!string.IsNullOrWhiteSpace(options.GridLocator)) sb.AppendLine($"GRID-LOCATOR: {options.GridLocator.Trim()}");
        // Claimed score is only emitted when given.
        if (options.ClaimedScore is int cs) sb.AppendLine($"CLAIMED-SCORE: {cs}");
        if (!string.IsNullOrWhiteSpace(options.Club)) sb.AppendLine($"CLUB: {options.Club}");
        if (!string.IsNullOrWhiteSpace(options.Email)) sb.AppendLine($"EMAIL: {options.Email!.Trim()}");
        if (!string.IsNullOrWhiteSpace(options.Name)) sb.AppendLine($"NAME: {options.Name}");
        if (!string.IsNullOrWhiteSpace(options.Address)) sb.AppendLine($"ADDRESS: {options.Address}");
        foreach (var ql in qsoLines) sb.AppendLine(ql);
        sb.AppendLine("END-OF-LOG:");
        return sb.ToString();
    }

    /// <summary>
    /// CATEGORY-MODE from the QSOs actually being exported: none for an empty log, MIXED when
    /// more than one mode is present, otherwise the single mode's category name.
    /// </summary>
    private static string? CategoryModeOf(IReadOnlyCollection<string> qsoModes) => qsoModes.Count switch
    {
        0 => null,
        > 1 => "MIXED",
        _ => qsoModes.First() switch
        {
            "CW" => "CW",
            "PH" => "SSB",
            "FM" => "FM",
            "RY" => "RTTY",
            "DG" => "DIGI",
            var other => other
        }
    };

    public static Dictionary<string, string> CabrilloQsoToAdif(Dictionary<string, string> rec, string contestId, string stationFallback)
    {
        var date = Get(rec, "DATE").Replace("-", "");
        // Padding then cutting to six digits turns "1432" into "143200" and drops anything past
        // seconds.
        var time = Get(rec, "TIME").Replace(":", "").PadRight(6, '0').Substring(0, 6);
        var modeRaw = Get(rec, "MO").ToUpperInvariant();
        // An empty mode column is read as SSB; unknown abbreviations pass through upper-cased.
        var mode = modeRaw switch { "CW" => "CW", "PH" => "SSB", "FM" => "FM", "RY" => "RTTY", "DG" => "DIGITAL", _ => modeRaw == "" ? "SSB" : modeRaw };
        var rest = Get(rec, "REST").Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // CQ WW RTTY rows carry zone/QTH pairs on both sides and an optional trailing transmitter number.
        var zoneTx = CqWwRttyExchange.IsContest(contestId) || CqWwRttyExchange.LooksLike(rest);
        var rstSent = rest.Length >= 1 ? rest[0] : "";
        var rstRcvd = "";
        int? power = null;
        string theirCall, sentExchange, rcvdExchange;
        // Fewer than seven tokens cannot hold both zone/QTH pairs and the call, so such rows use
        // the generic layout.
        if (zoneTx && rest.Length >= 7)
        {
            var (sentRst, sentZone, sentQth, call, rcvdRst, rcvdZone, rcvdQth, tx) = CqWwRttyExchange.SplitRest(rest);
            theirCall = call;
            rstSent = sentRst;
            rstRcvd = rcvdRst;
            sentExchange = CqWwRttyExchange.Combine(sentZone, sentQth);
            rcvdExchange = CqWwRttyExchange.Combine(rcvdZone, rcvdQth);
            power = tx;
        }
        else
        {
            theirCall = rest.Length >= 3 ? rest[2].ToUpperInvariant() : Get(rec, "THEIRCALL");
            sentExchange = rest.Length >= 2 ? rest[1] : "";
            // A non-numeric fourth token is taken as not an RST, and RST_RCVD is left blank.
            if (rest.Length >= 4 && rest[3].All(char.IsDigit)) rstRcvd = rest[3];
            rcvdExchange = rest.Length >= 5 ? rest[4] : "";
            // Only a trailing 0 or 1 on a row of six or more tokens is taken as a transmitter
            // number.
            if (rest.Length >= 6 && int.TryParse(rest[^1], out var p) && (p == 0 || p == 1)) power = p;
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CALL"] = theirCall,
            ["STATION_CALLSIGN"] = string.IsNullOrEmpty(Get(rec, "MYCALL")) ? stationFallback : Get(rec, "MYCALL"),
            ["QSO_DATE"] = date,
            ["TIME_ON"] = time,
            ["MODE"] = mode,
            ["CONTEST_ID"] = contestId
        };
        // Cabrillo frequency is kHz; values under 1800 are band labels or blanks and are not
        // written. 14025 becomes "14.025".
        if (int.TryParse(Get(rec, "FREQ"), out var f) && f >= 1800)
            result["FREQ"] = (f / 1000.0).ToString("0.#####", CultureInfo.InvariantCulture);
        if (rstSent.Length > 0) result["RST_SENT"] = rstSent;
        if (sentExchange.Length > 0)
        {
            result["STX_STRING"] = sentExchange;
            // STX keeps only the first word of the exchange, e.g. the zone from "5 MA".
            result["STX"] = sentExchange.Split(' ', 2)[0];
        }
        if (rstRcvd.Length > 0) result["RST_RCVD"] = rstRcvd;
        if (rcvdExchange.Length > 0)
        {
            result["SRX_STRING"] = rcvdExchange;
            result["SRX"] = rcvdExchange.Split(' ', 2)[0];
        }
        if (zoneTx && rest.Length >= 7)
        {
            // CQZ and STATE come from the received side only.
            var (_, _, _, _, _, zone, qth, _) = CqWwRttyExchange.SplitRest(rest);
            // A zone of zero or one that is not a number is left out of CQZ.
            if (int.TryParse(zone, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cqz) && cqz > 0)
                result["CQZ"] = cqz.ToString(CultureInfo.InvariantCulture);
            if (CqWwRttyExchange.IsWveQth(qth)) result["STATE"] = qth;
        }
        if (power is int pwr) result["APP_SENTINEL_TX"] = pwr.ToString(CultureInfo.InvariantCulture);
        if (Get(rec, "X_QSO") == "Y") result["APP_SENTINEL_XQSO"] = "Y";
        return result;
    }

    private static Dictionary<string, string> ParseQso(string value, bool xqso)
    {
        var tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["X_QSO"] = xqso ? "Y" : "",
            ["RAW"] = value
        };
        // Rows with fewer than six tokens keep only the raw text.
        if (tokens.Length >= 6)
        {
            d["FREQ"] = tokens[0];
            d["MO"] = tokens[1];
            d["DATE"] = tokens[2];
            d["TIME"] = tokens[3];
            d["MYCALL"] = tokens[4];
            var rest = tokens.Skip(5).ToArray();
            d["REST"] = string.Join(' ', rest);
            if (CqWwRttyExchange.LooksLike(rest))
            {
                var (_, _, _, theirCall, _, _, _, _) = CqWwRttyExchange.SplitRest(rest);
                d["THEIRCALL"] = theirCall;
            }
            else if (rest.Length >= 3)
                d["THEIRCALL"] = rest[2].ToUpperInvariant();
        }
        return d;
    }

    /// <summary>
    /// Generic contest QSO line: RST and sent exchange, then the other station's call, RST and
    /// received exchange. Missing RSTs default to 599 (CW/RTTY) or 59.
    /// </summary>
    private static string FormatGenericQso(string tag, string freq, string mode, DateTimeOffset start, string my, Dictionary<string, string> f)
    {
        var sent = Get(f, "RST_SENT");
        // Missing RST defaults by mode: 599 for CW and RTTY, 59 for others; a missing received RST
        // copies the sent one.
        if (sent.Length == 0) sent = mode is "CW" or "RY" ? "599" : "59";
        var rcvd = Get(f, "RST_RCVD");
        if (rcvd.Length == 0) rcvd = sent;
        var serialSent = First(f, "STX_STRING", "STX");
        var serialRcvd = First(f, "SRX_STRING", "SRX");
        // Fixed column widths keep fields aligned; longer values widen their column instead of
        // being cut.
        return $"{tag}: {freq,5} {mode,-2} {start:yyyy-MM-dd} {start:HHmm} {my,-13} {sent,-3} {serialSent,-6} {Get(f, "CALL"),-13} {rcvd,-3} {serialRcvd,-6}";
    }

    /// <remarks>
    /// CQ WW RTTY QSO line: RST, zone and QTH on both sides, followed by the transmitter number
    /// when the category asks for it or the row carries one.
    /// </remarks>
    private static string FormatCqWwRttyQso(
        string tag, string freq, string mode, DateTimeOffset start, string my, string their,
        Dictionary<string, string> f, bool wantTx)
    {
        var sentSig = Get(f, "RST_SENT");
        if (sentSig.Length == 0) sentSig = "599";
        var rcvdSig = Get(f, "RST_RCVD");
        if (rcvdSig.Length == 0) rcvdSig = sentSig;

        var (sendZone, sendDistrict) = CqWwRttyExchange.FromAdif(f, true);
        var (recvZone, recvDistrict) = CqWwRttyExchange.FromAdif(f, false);
        var tx = CqWwRttyExchange.ParseTransmitter(f);

        var body = $"{tag}: {freq,5} {mode,-2} {start:yyyy-MM-dd} {start:HHmm} " +
                   $"{my,-13} {sentSig,-3} {sendZone,2} {sendDistrict,-4} " +
                   $"{their,-13} {rcvdSig,-3} {recvZone,2} {recvDistrict,-4}";
        // When the column is wanted but the row has no number, 0 is written so every line keeps
        // the same column count.
        if (wantTx || tx.HasValue) body += " " + tx.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
        return body;
    }

    /// <summary>
    /// True for the CATEGORY-TRANSMITTER values ONE, TWO, MULTI-ONE and MULTI-TWO.
    /// </summary>
    private static bool WantsTransmitterColumn(string? categoryTransmitter)
        => categoryTransmitter?.Trim().ToUpperInvariant() is "ONE" or "TWO" or "MULTI-ONE" or "MULTI-TWO";

    /// <summary>ADIF FREQ is MHz; Cabrillo expects kHz (17050 not 17.05).</summary>
    private static string? CabrilloFreq(string freq, string band)
    {
        if (double.TryParse(freq, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mhz) && mhz > 0)
        {
            // Values of 1000 or more are taken as already in kHz; 14.025 MHz becomes 14025.
            var khz = mhz >= 1000 ? (int)Math.Round(mhz) : (int)Math.Round(mhz * 1000);
            // Results under 1800 kHz are below the lowest band handled here and fall back to the
            // band table.
            if (khz >= 1800) return khz.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (Bands.ToCabrilloKhz.TryGetValue(Bands.Canonical(band, freq), out var k)) return k;
        // As a last resort the digits of the frequency are used with the decimal point removed,
        // then the band text itself.
        if (int.TryParse(freq.Replace(".", ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var raw)) return raw.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return band;
    }

    private static string Get(IReadOnlyDictionary<string, string> f, string name) => f.TryGetValue(name, out var v) ? v : "";

    /// <summary>First non-blank value among these source names.</summary>
    private static string First(IReadOnlyDictionary<string, string> f, params string[] names)
    {
        foreach (var n in names)
        {
            // Blank values are skipped so an empty STX_STRING does not hide a filled STX.
            if (f.TryGetValue(n, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        }
        return "";
    }
}

/// <summary>
/// Optional header values for the Cabrillo export: categories, claimed score, contact and
/// station details, and the sent zone/QTH for CQ WW RTTY.
/// </summary>
public sealed class CabrilloExportOptions
{
    public string? CategoryOperator { get; init; }
    public string? CategoryBand { get; init; }
    public string? CategoryPower { get; init; }
    /// <summary>When blank, the mode is derived from the exported QSOs.</summary>
    public string? CategoryMode { get; init; }
    public string? CategoryAssisted { get; init; }
    public string? CategoryStation { get; init; }
    public string? CategoryTransmitter { get; init; }
    public string? CategoryOverlay { get; init; }
    public int? ClaimedScore { get; init; }
    public string? Club { get; init; }
    public string? Name { get; init; }
    public string? Address { get; init; }
    public string? Operators { get; init; }
    public string? Location { get; init; }
    public string? Email { get; init; }
    public string? GridLocator { get; init; }

    /// <summary>
    /// Sent zone declared for the whole log; blank leaves rows without a sent exchange unchanged.
    /// </summary>
    public string? SentZone { get; init; }
    public string? SentQth { get; init; }
}
