/*
 * Builds and tracks LoTW report downloads, with cursors stored as "yyyy-MM-dd" or "yyyy-MM-dd
 * HH:mm:ss" text. SinceDate and SinceStamp normalise a cursor, QueryUrl places it in the request,
 * and NextCursor picks the value to store after a download. JoinAdif merges several ADIF replies,
 * using IsEmpty and IsAdif to drop replies without records, and ReadAppField pulls one field from
 * a reply. DownloadQsoReport and IsWideRange return yes/no decisions about what to fetch.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace SentinelLogBook.Core.Sync;

public static class LotwReport
{
    public const string Endpoint = "https://lotw.arrl.org/lotwuser/lotwreport.adi";
    public const string QsoCursor = "lotw_qso";
    public const string QslCursor = "lotw_qsl";
    public const string LegacyQslCursor = "lotw";
    /// <summary>
    /// Stands in when a cursor is empty, so a first download asks for everything from this date on.
    /// </summary>
    public const string FirstSince = "1945-01-01";
    public const int CatchUpDays = 59;

    public static string CatchUpSince(DateTimeOffset utcNow)
    {
        var now = utcNow.ToUniversalTime();
        // Gives the UTC date 59 days back, one day short of the 60-day default in IsWideRange, so
        // a catch-up range is not counted as wide.
        return now.UtcDateTime.AddDays(-CatchUpDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static bool DownloadQsoReport(bool hasQsoCursor, bool hasLotwConfirmations, bool uploadWaiting) =>
        (!hasLotwConfirmations && !hasQsoCursor)
        || (uploadWaiting && hasQsoCursor);

    public static string SinceDate(string? cursor)
    {
        var text = (cursor ?? "").Trim();
        // Text starting with a dashed date is cut to ten characters; empty text becomes FirstSince
        // and anything else is returned unchanged.
        if (text.Length >= 10 && text[4] == '-' && text[7] == '-')
            return text[..10];
        return string.IsNullOrEmpty(text) ? FirstSince : text;
    }

    public static string SinceStamp(string? cursor)
    {
        var text = (cursor ?? "").Trim();
        // A full stamp needs a space at index 10; longer text using another separator, such as
        // 'T', falls back to its date part through SinceDate.
        if (text.Length >= 19 && text[4] == '-' && text[7] == '-' && text[10] == ' ')
            return text[..19];
        return SinceDate(text);
    }

    /// <summary>Take LoTW's reported stamp when it is later than the requested one; otherwise advance the requested stamp by one second.</summary>
    public static string NextCursor(string? requested, string? reported)
    {
        var requestedStamp = SinceStamp(requested);
        if (!string.IsNullOrWhiteSpace(reported))
        {
            var reportedStamp = SinceStamp(reported);
            // Ordinal comparison works because both values are fixed-width, zero-padded text; a
            // reported date-only value on the same day as a requested stamp sorts lower and is not
            // taken.
            if (string.CompareOrdinal(reportedStamp, requestedStamp) > 0)
                return reportedStamp;
        }
        return AdvanceOneSecond(requestedStamp);
    }

    public static string AdvanceOneSecond(string? stamp)
    {
        var text = SinceStamp(stamp);
        // A date-only value parses as midnight and comes back as a full stamp at 00:00:01, and
        // 23:59:59 rolls to 00:00:00 of the next day; text that does not parse is returned as is,
        // so NextCursor then stores the same value again.
        var format = text.Length >= 19 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd";
        if (!DateTime.TryParseExact(text.Length >= 19 ? text[..19] : text, format,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return text;
        return parsed.AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static string? ReadAppField(string? adif, string name)
    {
        if (string.IsNullOrWhiteSpace(adif) || string.IsNullOrWhiteSpace(name)) return null;
        // Matches the first tag whose name starts with the given name, ignoring case, and reads
        // the length from a colon inside that tag.
        var marker = "<" + name.Trim();
        var start = adif.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;
        var end = adif.IndexOf('>', start);
        if (end < 0) return null;
        var colon = adif.IndexOf(':', start);
        var length = 0;
        if (colon > start && colon < end)
            int.TryParse(adif.AsSpan(colon + 1, end - colon - 1), out length);
        // A tag with no length, zero, or an unparseable length yields null.
        if (length <= 0) return null;
        // If the declared length runs past the end, everything after '>' is returned instead of
        // throwing; "<X:3>abc" gives "abc".
        if (end + 1 + length > adif.Length) return adif[(end + 1)..].Trim();
        return adif.Substring(end + 1, length).Trim();
    }

    public static string QueryUrl(string login, string password, bool qsls, string since,
        string? qsoStart = null, string? qsoEnd = null)
    {
        var parts = new Dictionary<string, string>
        {
            ["login"] = login,
            ["password"] = password,
            ["qso_query"] = "1",
            ["qso_qsl"] = qsls ? "yes" : "no",
            ["qso_qsldetail"] = "yes",
            ["qso_mydetail"] = "yes",
            ["qso_withown"] = "yes",
        };
        // The since value goes to the confirmation-since key for confirmations or the
        // received-since key for contacts, passed through SinceStamp; start and end bounds are cut
        // to dates.
        if (qsls) parts["qso_qslsince"] = SinceStamp(since);
        else parts["qso_qsorxsince"] = SinceStamp(since);

        if (!string.IsNullOrWhiteSpace(qsoStart)) parts["qso_startdate"] = SinceDate(qsoStart);
        if (!string.IsNullOrWhiteSpace(qsoEnd)) parts["qso_enddate"] = SinceDate(qsoEnd);

        return Endpoint + "?" + string.Join('&', parts.Select(kv =>
            kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
    }

    public static bool IsWideRange(string since, int minDays = 60)
    {
        // Counts UTC days from the since date to today; an unparseable date is never wide, and a
        // date exactly 60 days back meets the default.
        if (!DateOnly.TryParse(SinceDate(since), out var startOnly)) return false;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        return today.DayNumber - startOnly.DayNumber >= minDays;
    }

    public static string JoinAdif(IEnumerable<string> parts)
    {
        var body = new StringBuilder();
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part) || IsEmpty(part)) continue;
            // An ADIF response is header-then-records; only each response's own records survive the join.
            var eoh = part.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
            body.Append(eoh >= 0 ? part[(eoh + 5)..] : part);
        }
        // When every part was blank or had no records, the result is empty text rather than a bare
        // header.
        return body.Length == 0 ? "" : "<EOH>\r\n" + body;
    }

    public static bool IsAdif(string text) =>
        text.Contains("<EOH>", StringComparison.OrdinalIgnoreCase)
        || text.Contains("<CALL:", StringComparison.OrdinalIgnoreCase);

    public static bool IsEmpty(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        // A "no matching" message counts as empty, as does ADIF with no CALL field; other non-ADIF
        // text is not empty.
        if (text.Contains("no matching", StringComparison.OrdinalIgnoreCase)) return true;
        return IsAdif(text)
            && !text.Contains("<CALL:", StringComparison.OrdinalIgnoreCase);
    }
}
