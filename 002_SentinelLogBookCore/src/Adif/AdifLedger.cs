/*
 * Converts between ADIF field dictionaries and the program's QSO snapshots. Reading yields
 * confirmation records and award program references from one record's fields. Writing starts from
 * a snapshot's raw fields and lays its structured values, program references and confirmations
 * over them, so unknown fields survive a round trip. The LoTW-style test is used in both
 * directions, so a QSL_RCVD that carries LoTW's flag is read as LoTW and written back as
 * LOTW_QSL_RCVD. Analyze parses ADIF text and counts records, distinct identities, duplicates and
 * invalid records.
 */
using System.Globalization;
using System.Text.Json;

namespace SentinelLogBook.Core.Adif;

public static class AdifLedger
{
    /// <summary>
    /// Adds at most one entry per channel, in the order lotw, eqsl, dcl, card, clublog, qrz; a
    /// channel with no status and no dates or extra data adds nothing.
    /// </summary>
    public static IReadOnlyList<AdifConfirmation> ExtractConfirmations(IReadOnlyDictionary<string, string> fields)
    {
        // Any APP_LOTW* field without LOTW_QSL_RCVD or LOTW_QSL_SENT marks a LoTW-style export: LoTW
        // may then take its received flag from QSL_RCVD, and no paper-card confirmation is read, so
        // that QSL_RCVD is not counted twice.
        var appLotw = IsLotwStyle(fields);
        var confirmations = new List<AdifConfirmation>();
        Add(confirmations, fields, "lotw", "LOTW_QSL_RCVD", "LOTW_QSL_SENT", appLotw);
        Add(confirmations, fields, "eqsl", "EQSL_QSL_RCVD", "EQSL_QSL_SENT", false);
        Add(confirmations, fields, "dcl", "DCL_QSL_RCVD", "DCL_QSL_SENT", false);
        if (!appLotw)
            Add(confirmations, fields, "card", "QSL_RCVD", "QSL_SENT", false);
        AddClublog(confirmations, fields);
        AddQrz(confirmations, fields);
        return confirmations;
    }

    /// <summary>
    /// Collects POTA, SOTA, IOTA and WWFF references for both sides ("my" and "their"), taken from
    /// the dedicated fields and from SIG/SIG_INFO pairs, all uppercased. For example, MY_POTA_REF
    /// "k-1; k-2" plus MY_SIG "POTA" with MY_SIG_INFO "K-1" gives pota/my K-1 and K-2, because the
    /// repeated K-1 is dropped at the end.
    /// </summary>
    public static IReadOnlyList<AdifProgramRef> ExtractProgramRefs(IReadOnlyDictionary<string, string> fields)
    {
        var refs = new List<AdifProgramRef>();
        foreach (var value in SplitRefs(Get(fields, "MY_POTA_REF"))) refs.Add(new AdifProgramRef("pota", "my", value));
        foreach (var value in SplitRefs(Get(fields, "POTA_REF"))) refs.Add(new AdifProgramRef("pota", "their", value));
        foreach (var pair in new[] { ("MY_SIG", "MY_SIG_INFO", "my"), ("SIG", "SIG_INFO", "their") })
        {
            var program = Get(fields, pair.Item1).ToUpperInvariant();
            var value = Get(fields, pair.Item2).ToUpperInvariant();
            // The pattern test binds tighter than &&, so this reads as (program is one of four)
            // and (value not empty); SIG entries for any other program are ignored.
            if (program is "POTA" or "SOTA" or "IOTA" or "WWFF" && value.Length > 0)
                refs.Add(new AdifProgramRef(program.ToLowerInvariant(), pair.Item3, value));
        }
        if (Get(fields, "MY_SOTA_REF") is { Length: > 0 } mySota)
            refs.Add(new AdifProgramRef("sota", "my", mySota.ToUpperInvariant()));
        if (Get(fields, "SOTA_REF") is { Length: > 0 } theirSota)
            refs.Add(new AdifProgramRef("sota", "their", theirSota.ToUpperInvariant()));
        if (Get(fields, "MY_WWFF_REF") is { Length: > 0 } myWwff)
            refs.Add(new AdifProgramRef("wwff", "my", myWwff.ToUpperInvariant()));
        if (Get(fields, "WWFF_REF") is { Length: > 0 } theirWwff)
            refs.Add(new AdifProgramRef("wwff", "their", theirWwff.ToUpperInvariant()));
        if (Get(fields, "MY_IOTA") is { Length: > 0 } myIota)
            refs.Add(new AdifProgramRef("iota", "my", myIota.ToUpperInvariant()));
        if (Get(fields, "IOTA") is { Length: > 0 } theirIota)
            refs.Add(new AdifProgramRef("iota", "their", theirIota.ToUpperInvariant()));
        // DistinctBy keeps the first occurrence of each (program, role, ref), so the output keeps
        // the order it was collected in.
        return refs.DistinctBy(r => (r.Program, r.Role, r.Ref)).ToArray();
    }

    /// <summary>
    /// Later steps overwrite earlier ones: raw fields first, then snapshot fields, then program
    /// references, then confirmations. The result is case-insensitive and holds no empty values.
    /// </summary>
    public static Dictionary<string, string> ToFields(AdifQsoSnapshot qso)
    {
        // Copies the raw fields into a new case-insensitive dictionary, so the edits below leave
        // qso.Raw untouched and match keys whatever their case.
        var fields = new Dictionary<string, string>(qso.Raw, StringComparer.OrdinalIgnoreCase);
        // In a LoTW-style raw set QSL_RCVD holds LoTW's received flag; it moves to LOTW_QSL_RCVD and
        // the other card fields are cleared, so only card confirmations fill them.
        if (IsLotwStyle(fields))
        {
            if (fields.Remove("QSL_RCVD", out var lotwRcvd)) Put(fields, "LOTW_QSL_RCVD", lotwRcvd);
            fields.Remove("QSL_SENT"); fields.Remove("QSLRDATE"); fields.Remove("QSLSDATE");
        }
        Put(fields, "CALL", qso.Call);
        Put(fields, "STATION_CALLSIGN", qso.StationCallsign);
        // Both parts come from the same UTC value; a start of 14:05:09 UTC gives TIME_ON "140509".
        Put(fields, "QSO_DATE", qso.StartUtc.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        Put(fields, "TIME_ON", qso.StartUtc.ToUniversalTime().ToString("HHmmss", CultureInfo.InvariantCulture));
        Put(fields, "BAND", qso.Band);
        Put(fields, "MODE", qso.Mode);
        if (qso.OperatorCall.Length > 0) Put(fields, "OPERATOR", qso.OperatorCall);
        if (qso.Submode.Length > 0) Put(fields, "SUBMODE", qso.Submode);
        // The "is > 0" pattern skips both a null and a zero frequency.
        if (qso.FreqHz is > 0) Put(fields, "FREQ", Radio.Bands.HzToMhz(qso.FreqHz));
        if (qso.BandRx.Length > 0) Put(fields, "BAND_RX", qso.BandRx);
        if (qso.FreqRxHz is > 0) Put(fields, "FREQ_RX", Radio.Bands.HzToMhz(qso.FreqRxHz));
        if (qso.EndUtc is { } end)
        {
            Put(fields, "QSO_DATE_OFF", end.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            Put(fields, "TIME_OFF", end.ToUniversalTime().ToString("HHmmss", CultureInfo.InvariantCulture));
        }
        if (qso.RstSent.Length > 0) Put(fields, "RST_SENT", qso.RstSent);
        if (qso.RstRcvd.Length > 0) Put(fields, "RST_RCVD", qso.RstRcvd);
        if (qso.TxPwrW is { } pwr) Put(fields, "TX_PWR", pwr.ToString(CultureInfo.InvariantCulture));
        if (qso.PropMode.Length > 0) Put(fields, "PROP_MODE", qso.PropMode);
        if (qso.SatName.Length > 0) Put(fields, "SAT_NAME", qso.SatName);
        if (qso.SatMode.Length > 0) Put(fields, "SAT_MODE", qso.SatMode);
        if (qso.Comment.Length > 0) Put(fields, "COMMENT", qso.Comment);
        if (qso.Name.Length > 0) Put(fields, "NAME", qso.Name);
        if (qso.Qth.Length > 0) Put(fields, "QTH", qso.Qth);
        if (qso.Dxcc is { } dxcc) Put(fields, "DXCC", dxcc.ToString(CultureInfo.InvariantCulture));
        if (qso.Country.Length > 0) Put(fields, "COUNTRY", qso.Country);
        if (qso.Cont.Length > 0) Put(fields, "CONT", qso.Cont);
        if (qso.Cqz is { } cqz) Put(fields, "CQZ", cqz.ToString(CultureInfo.InvariantCulture));
        if (qso.Ituz is { } ituz) Put(fields, "ITUZ", ituz.ToString(CultureInfo.InvariantCulture));
        if (qso.State.Length > 0) Put(fields, "STATE", qso.State);
        if (qso.Cnty.Length > 0) Put(fields, "CNTY", qso.Cnty);
        // The first grid always becomes GRIDSQUARE; VUCC_GRIDS appears only when there are several
        // and lists all of them, the first included, so ["FN31","FN32"] gives GRIDSQUARE FN31 and
        // VUCC_GRIDS "FN31,FN32".
        if (qso.Grids.Count > 0)
        {
            Put(fields, "GRIDSQUARE", qso.Grids[0]);
            if (qso.Grids.Count > 1) Put(fields, "VUCC_GRIDS", string.Join(",", qso.Grids));
        }
        if (qso.Iota.Length > 0) Put(fields, "IOTA", qso.Iota);
        if (qso.Pfx.Length > 0) Put(fields, "PFX", qso.Pfx);
        if (qso.Stx.Length > 0) Put(fields, "STX", qso.Stx);
        if (qso.Srx.Length > 0) Put(fields, "SRX", qso.Srx);
        if (qso.StxString.Length > 0) Put(fields, "STX_STRING", qso.StxString);
        if (qso.SrxString.Length > 0) Put(fields, "SRX_STRING", qso.SrxString);
        if (qso.TransmitterId is { } tx) Put(fields, "APP_SENTINEL_TX", tx.ToString(CultureInfo.InvariantCulture));
        if (qso.XQso) Put(fields, "APP_SENTINEL_XQSO", "Y");

        var pota = new List<string>();
        var theirPota = new List<string>();
        foreach (var parkRef in qso.ProgramRefs)
        {
            switch (parkRef.Program, parkRef.Role)
            {
                // TryAdd leaves any MY_SIG or SIG already present, so only the first POTA
                // reference lands in the SIG_INFO field, while every reference is collected for
                // the comma-joined POTA_REF fields below. SOTA, WWFF and IOTA use Put, so a later
                // reference of the same kind replaces an earlier one.
                case ("pota", "my"): pota.Add(parkRef.Ref); fields.TryAdd("MY_SIG", "POTA"); fields.TryAdd("MY_SIG_INFO", parkRef.Ref); break;
                case ("pota", "their"): theirPota.Add(parkRef.Ref); fields.TryAdd("SIG", "POTA"); fields.TryAdd("SIG_INFO", parkRef.Ref); break;
                case ("sota", "my"): Put(fields, "MY_SOTA_REF", parkRef.Ref); break;
                case ("sota", "their"): Put(fields, "SOTA_REF", parkRef.Ref); break;
                case ("wwff", "my"): Put(fields, "MY_WWFF_REF", parkRef.Ref); break;
                case ("wwff", "their"): Put(fields, "WWFF_REF", parkRef.Ref); break;
                case ("iota", "my"): Put(fields, "MY_IOTA", parkRef.Ref); break;
                case ("iota", "their"): Put(fields, "IOTA", parkRef.Ref); break;
            }
        }
        if (pota.Count > 0) Put(fields, "MY_POTA_REF", string.Join(",", pota));
        if (theirPota.Count > 0) Put(fields, "POTA_REF", string.Join(",", theirPota));

        foreach (var c in qso.Confirmations)
        {
            // Only confirmed or verified set the received flag, and only sent or uploaded set the
            // sent flag; both are written as "Y". A "noted" entry sets neither flag but still
            // writes its dates and extras.
            var received = c.Status is "confirmed" or "verified" ? "Y" : "";
            var sent = c.Status is "sent" or "uploaded" ? "Y" : "";
            switch (c.Channel)
            {
                case "lotw":
                    if (received.Length > 0) Put(fields, "LOTW_QSL_RCVD", received);
                    if (sent.Length > 0) Put(fields, "LOTW_QSL_SENT", sent);
                    if (c.QslRDate.Length > 0) Put(fields, "LOTW_QSLRDATE", c.QslRDate);
                    if (c.QslSDate.Length > 0) Put(fields, "LOTW_QSLSDATE", c.QslSDate);
                    if (c.CreditGranted.Length > 0) Put(fields, "CREDIT_GRANTED", c.CreditGranted);
                    if (c.AppLotw2xQsl.Length > 0) Put(fields, "APP_LoTW_2xQSL", c.AppLotw2xQsl);
                    break;
                case "eqsl":
                    if (received.Length > 0) Put(fields, "EQSL_QSL_RCVD", received);
                    if (sent.Length > 0) Put(fields, "EQSL_QSL_SENT", sent);
                    if (c.QslRDate.Length > 0) Put(fields, "EQSL_QSLRDATE", c.QslRDate);
                    if (c.QslSDate.Length > 0) Put(fields, "EQSL_QSLSDATE", c.QslSDate);
                    if (c.EqslAg.Length > 0) Put(fields, "APP_EQSL_AG", c.EqslAg);
                    break;
                case "card":
                    if (received.Length > 0) Put(fields, "QSL_RCVD", received);
                    if (sent.Length > 0) Put(fields, "QSL_SENT", sent);
                    if (c.QslRDate.Length > 0) Put(fields, "QSLRDATE", c.QslRDate);
                    if (c.QslSDate.Length > 0) Put(fields, "QSLSDATE", c.QslSDate);
                    break;
                case "clublog":
                    // Club Log has a single upload flag, so any sent or received status sets it to
                    // "Y".
                    if (sent.Length > 0 || received.Length > 0) Put(fields, "CLUBLOG_QSO_UPLOAD_STATUS", "Y");
                    break;
                case "qrz":
                    // "C" is the value AddQrz reads back as confirmed.
                    if (received.Length > 0) Put(fields, "APP_QRZLOG_STATUS", "C");
                    if (c.RemoteId.Length > 0) Put(fields, "APP_QRZLOG_LOGID", c.RemoteId);
                    break;
            }
        }
        // Put never writes an empty value, but raw fields can still hold one; this filter removes
        // them before export.
        return fields.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Select is lazy, so each snapshot is converted only when AdifCodec enumerates it.
    /// </summary>
    public static string Serialize(IEnumerable<AdifQsoSnapshot> qsos)
        => AdifCodec.Serialize(qsos.Select(ToFields));

    public static Task WriteAsync(Stream stream, IEnumerable<AdifQsoSnapshot> qsos, CancellationToken ct = default)
        => AdifCodec.WriteAsync(stream, qsos.Select(ToFields), ct);

    /// <summary>
    /// A record without CALL or without a QSO_DATE/TIME_ON pair that parses counts as invalid and
    /// is kept out of the identity count. Duplicates are counted as every occurrence after the
    /// first of an identity: identities seen 3 times and 1 time give 2 distinct and 2 duplicates.
    /// </summary>
    public static AdifAnalysis Analyze(string text, string stationDefault = "")
    {
        var doc = AdifCodec.Parse(text);
        var identities = new Dictionary<string, int>(StringComparer.Ordinal);
        var invalid = 0;
        foreach (var record in doc.Records)
        {
            var fields = record.AsDict();
            var call = Get(fields, "CALL").ToUpperInvariant();
            var when = AdifCodec.ParseDateTime(Get(fields, "QSO_DATE"), Get(fields, "TIME_ON"));
            if (call.Length == 0 || when is null)
            {
                invalid++;
                continue;
            }

            var identity = AdifCodec.IdentityFromFields(fields, stationDefault);
            identities[identity] = identities.GetValueOrDefault(identity) + 1;
        }
        return new AdifAnalysis(
            doc.Records.Count,
            identities.Count,
            identities.Values.Sum(count => Math.Max(0, count - 1)),
            invalid);
    }

    /// <summary>
    /// Returns an empty case-insensitive dictionary for blank text, for "{}", for JSON that decodes
    /// to null and for any JsonException, which covers malformed JSON and non-string values, so
    /// callers never see a parse error.
    /// </summary>
    public static Dictionary<string, string> ParseRaw(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == """{}""")
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                is { } decoded
                ? new Dictionary<string, string>(decoded, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Status comes from the received flag first: "Y" gives confirmed and "V" gives verified.
    /// Otherwise a sent flag of "Y", "Q" or "R" gives sent, and anything else gives none. For a
    /// LoTW-style record the LoTW channel falls back to QSL_RCVD, so QSL_RCVD "y" with no
    /// LOTW_QSL_RCVD gives confirmed.
    /// </summary>
    private static void Add(
        List<AdifConfirmation> list,
        IReadOnlyDictionary<string, string> fields,
        string channel,
        string rcvdKey,
        string sentKey,
        bool lotwReuseQsl)
    {
        var received = Get(fields, rcvdKey).ToUpperInvariant();
        if (lotwReuseQsl && received.Length == 0)
            received = Get(fields, "QSL_RCVD").ToUpperInvariant();
        var sent = Get(fields, sentKey).ToUpperInvariant();
        var status = received is "Y" or "V"
            ? (received == "V" ? "verified" : "confirmed")
            : (sent is "Y" or "Q" or "R" ? "sent" : "none");
        // With nothing received or sent, a LoTW-style record still yields an "uploaded" LoTW
        // entry, so in that case the LoTW channel is always added.
        if (status == "none" && lotwReuseQsl && channel == "lotw")
            status = "uploaded";

        var qrdate = channel switch
        {
            "lotw" => FirstDate(fields, "LOTW_QSLRDATE"),
            "eqsl" => FirstDate(fields, "EQSL_QSLRDATE"),
            "card" => FirstDate(fields, "QSLRDATE"),
            _ => "",
        };
        var sdate = channel switch
        {
            "lotw" => FirstDate(fields, "LOTW_QSLSDATE"),
            "eqsl" => FirstDate(fields, "EQSL_QSLSDATE"),
            "card" => FirstDate(fields, "QSLSDATE"),
            _ => "",
        };
        var credit = channel == "lotw" ? Get(fields, "CREDIT_GRANTED") : "";
        // Both spellings are tried because Get uses the input dictionary's own comparer, which may
        // be case-sensitive.
        var appLotw = channel == "lotw" ? FirstText(fields, "APP_LoTW_2xQSL", "APP_LOTW_2XQSL") : "";
        var ag = channel == "eqsl" ? FirstText(fields, "APP_EQSL_AG") : "";
        // An entry with no status and no data at all is dropped. One with dates or extras is kept
        // under "noted", so that data is not lost.
        if (status == "none" && qrdate.Length == 0 && sdate.Length == 0 && credit.Length == 0 && appLotw.Length == 0 && ag.Length == 0)
            return;

        list.Add(new AdifConfirmation(channel, status == "none" ? "noted" : status, "", qrdate, sdate, credit, appLotw, ag));
    }

    /// <summary>
    /// Keeps only the digits of the first non-empty field and returns the first eight of them, so a
    /// value written as YYYY-MM-DD reduces to YYYYMMDD. Fewer than eight digits gives "".
    /// </summary>
    private static string FirstDate(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        var value = FirstText(fields, names);
        if (value.Length == 0) return "";
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length >= 8 ? digits[..8] : "";
    }

    /// <summary>
    /// Returns the first trimmed, non-empty value among the names, in the order given, or "" when
    /// none has one.
    /// </summary>
    private static string FirstText(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        foreach (var name in names)
        {
            var value = Get(fields, name);
            if (value.Length > 0) return value;
        }
        return "";
    }

    private static void AddClublog(List<AdifConfirmation> list, IReadOnlyDictionary<string, string> fields)
    {
        if (Get(fields, "CLUBLOG_QSO_UPLOAD_STATUS").ToUpperInvariant() == "Y")
            list.Add(new AdifConfirmation("clublog", "uploaded", "", "", "", "", "", ""));
    }

    private static void AddQrz(List<AdifConfirmation> list, IReadOnlyDictionary<string, string> fields)
    {
        var download = Get(fields, "QRZCOM_QSO_DOWNLOAD_STATUS").ToUpperInvariant();
        var upload = Get(fields, "QRZCOM_QSO_UPLOAD_STATUS").ToUpperInvariant();
        var app = Get(fields, "APP_QRZLOG_STATUS").ToUpperInvariant();
        // A download status of "Y" or "C", or an app status of "C", wins over an upload "Y". With
        // none of these set, no QRZ entry is added.
        var status = download is "Y" or "C" || app == "C" ? "confirmed" : (upload == "Y" ? "uploaded" : "none");
        if (status == "none") return;
        list.Add(new AdifConfirmation("qrz", status, Get(fields, "APP_QRZLOG_LOGID"), "", "", "", "", ""));
    }

    /// <summary>
    /// Semicolons and commas both separate references; entries are trimmed, empty ones dropped and
    /// the rest uppercased, so " k-1;k-2 ," gives K-1 and K-2.
    /// </summary>
    private static IEnumerable<string> SplitRefs(string value)
        => value.Replace(';', ',').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(v => v.ToUpperInvariant());

    /// <summary>
    /// The APP_LOTW prefix is matched in any case across all keys, but the two LoTW flag lookups go
    /// through Get and so follow the dictionary's comparer.
    /// </summary>
    private static bool IsLotwStyle(IReadOnlyDictionary<string, string> fields)
        => fields.Keys.Any(k => k.StartsWith("APP_LOTW", StringComparison.OrdinalIgnoreCase))
           && Get(fields, "LOTW_QSL_RCVD").Length == 0 && Get(fields, "LOTW_QSL_SENT").Length == 0;

    /// <summary>
    /// A missing field reads as ""; values are trimmed, so whitespace-only values count as empty
    /// everywhere above.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> fields, string name)
        => fields.TryGetValue(name, out var value) ? value.Trim() : "";

    /// <summary>
    /// Null or empty values are ignored, so a blank snapshot value never erases a field that is
    /// already set.
    /// </summary>
    private static void Put(Dictionary<string, string> fields, string name, string value)
    {
        if (!string.IsNullOrEmpty(value))
            fields[name] = value;
    }
}
