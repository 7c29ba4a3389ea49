/*
 * Holds the Club Log endpoints and stateless helpers around them. It decides which sources use the
 * realtime endpoint, maps band text to Club Log band ids, formats delete timestamps and builds the
 * country-file download address. It also classifies a status and body as success or auth failure,
 * and unpacks the country file from zip, gzip or plain XML bytes. ClubLogLogin checks the email,
 * password and callsign before a request and fills a user-facing reason at the first failed check.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;

namespace SentinelLogBook.Core.Sync;

public static class ClubLogApi
{
    public const string PutlogsUrl = "https://clublog.org/putlogs.php";
    public const string RealtimeUrl = "https://clublog.org/realtime.php";
    public const string DeleteUrl = "https://clublog.org/delete.php";
    public const string CtyXmlUrl = "https://cdn.clublog.org/cty.php";
    public const string CtyLastChangeUrl = "https://clublog.org/cty_last_change.php";
    public const int PutlogsPreferredMin = 150;

    /// <summary>
    /// Case-insensitive set, so "WSJTX" and "wsjtx" both match; UsesRealtime trims the input and
    /// turns null into empty text, which never matches.
    /// </summary>
    private static readonly HashSet<string> RealtimeSources = new(StringComparer.OrdinalIgnoreCase)
    {
        "desk", "api", "ios", "relay", "wsjtx",
    };

    public static bool UsesRealtime(string source) =>
        RealtimeSources.Contains((source ?? "").Trim());

    public static bool MaySendClear => false;

    public static string? BandId(string band)
    {
        // Spaces are removed and case is folded before matching, so " 20 m" becomes "20M" and maps
        // to "20"; several spellings such as "70CM", "432" and "440" collapse onto one id, and
        // anything unlisted yields null.
        var key = (band ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        return key switch
        {
            "160M" or "160" => "160",
            "80M" or "80" => "80",
            "60M" or "60" => "60",
            "40M" or "40" => "40",
            "30M" or "30" => "30",
            "20M" or "20" => "20",
            "17M" or "17" => "17",
            "15M" or "15" => "15",
            "12M" or "12" => "12",
            "10M" or "10" => "10",
            "6M" or "6" => "6",
            "4M" or "4" => "4",
            "2M" or "2" => "2",
            "70CM" or "70" or "432" or "440" => "70",
            "23CM" or "23" or "1296" => "23",
            "13CM" or "13" => "13",
            _ => null,
        };
    }

    /// <summary>
    /// Converts to UTC first and formats with the invariant culture, so the text depends on neither
    /// the offset nor the machine's locale.
    /// </summary>
    public static string DeleteDateTime(DateTimeOffset when) =>
        when.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);

    public static string CtyDownloadUrl(string apiKey, bool zip = false)
    {
        // The key is percent-escaped so characters such as '&' cannot break the query.
        var url = CtyXmlUrl + "?api=" + Uri.EscapeDataString(apiKey);
        return zip ? url + "&zip=1" : url;
    }

    public static bool IsRealtimeSuccess(int status, string? body)
    {
        // A non-200 status fails whatever the body says; with 200, any of the three phrases
        // counts, so a duplicate or modified contact is also treated as delivered.
        if (status != 200) return false;
        var text = (body ?? "").Trim();
        return text.Contains("QSO OK", StringComparison.OrdinalIgnoreCase)
            || text.Contains("QSO Duplicate", StringComparison.OrdinalIgnoreCase)
            || text.Contains("QSO Modified", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDeleteSuccess(int status, string? body)
    {
        if (status != 200) return false;
        var text = (body ?? "").Trim();
        // A body reporting the contact was not deleted is accepted too, so that reply is not
        // counted as a failure.
        return text.Contains("QSO OK", StringComparison.OrdinalIgnoreCase)
            || text.Contains("QSO Not Deleted", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAuthFailure(int status) =>
        status is 401 or 403;

    public static string UnpackCtyArchive(byte[] bytes, bool zip)
    {
        // Empty input gives empty text before any zip or gzip reader is opened.
        if (bytes.Length == 0) return "";

        if (zip)
        {
            using var stream = new MemoryStream(bytes);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Prefers the first entry ending in .xml and falls back to the first entry of any
            // name; an archive with no entries gives empty text.
            var entry = archive.Entries.FirstOrDefault(e =>
                e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault();
            if (entry is null) return "";
            using var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }

        // Without the zip flag the bytes are either XML, decoded directly, or treated as gzip;
        // bytes that are neither make the gzip read throw.
        if (LooksLikeXml(bytes))
            return System.Text.Encoding.UTF8.GetString(bytes);

        using var ms = new MemoryStream(bytes);
        using var gzip = new GZipStream(ms, CompressionMode.Decompress);
        using var outReader = new StreamReader(gzip, System.Text.Encoding.UTF8);
        return outReader.ReadToEnd();
    }

    private static bool LooksLikeXml(byte[] bytes)
    {
        // Decodes at most the first 64 bytes, ignores leading whitespace, and counts any leading
        // '<' as XML.
        var head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(64, bytes.Length)).TrimStart();
        return head.StartsWith('<') || head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase);
    }
}

public static class ClubLogLogin
{
    public static bool LooksLikeEmail(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length < 5) return false;
        var at = text.IndexOf('@');
        if (at <= 0 || at >= text.Length - 3) return false;
        if (text.Contains(' ', StringComparison.Ordinal)) return false;
        var domain = text[(at + 1)..];
        var dot = domain.LastIndexOf('.');
        return dot > 0 && dot < domain.Length - 1;
    }

    public static bool TryResolve(
        string? clublogEmail,
        string? clublogPassword,
        string? clublogCallsign,
        string? stationCallsign,
        out string email,
        out string callsign,
        out string reason)
    {
        email = (clublogEmail ?? "").Trim();
        // The Club Log callsign is used when not blank, otherwise the station callsign; the result
        // is upper-cased, or empty when both are blank.
        callsign = FirstNonEmpty(clublogCallsign, stationCallsign).Trim().ToUpperInvariant();
        reason = "";

        // Checks run in this order and stop at the first failure, so the reason names one problem;
        // the out values are already set whatever the outcome.
        if (string.IsNullOrWhiteSpace(clublogPassword))
        {
            reason = "Club Log application password required";
            return false;
        }

        if (!LooksLikeEmail(email))
        {
            reason = "Club Log email must be a registered email address, not a callsign";
            return false;
        }

        if (string.IsNullOrWhiteSpace(callsign))
        {
            reason = "Club Log callsign required";
            return false;
        }

        // Rejects an email equal to the resolved, Club Log or station callsign, ignoring case.
        if (string.Equals(email, callsign, StringComparison.OrdinalIgnoreCase)
            || string.Equals(email, clublogCallsign?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(email, stationCallsign?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            reason = "Club Log email must be a registered email address, not a callsign";
            return false;
        }

        return true;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value!;
        }

        return "";
    }
}
