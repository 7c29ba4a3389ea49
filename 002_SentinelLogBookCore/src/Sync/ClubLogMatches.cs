/*
 * Fetches and reads Club Log match data. SinceDay turns a stored cursor into a start day, QueryUrl
 * builds the request with that day split into year, month and day, and Parse turns the JSON reply
 * into ClubLogMatch records. IsJsonArray is a cheap test for an array reply ahead of Parse, which
 * throws on malformed JSON.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SentinelLogBook.Core.Sync;

public sealed record ClubLogMatch(string Callsign, string Band, string Mode, DateTimeOffset When);

public static class ClubLogMatches
{
    public const string Endpoint = "https://clublog.org/getmatches.php";
    public const string AdifEndpoint = "https://clublog.org/getadif.php";

    /// <summary>
    /// Browse from the day before the stored cursor; without a usable cursor, from yesterday (UTC).
    /// </summary>
    public static DateOnly SinceDay(string? cursor)
    {
        var text = (cursor ?? "").Trim();
        // Only the first ten characters are parsed, so a cursor that carries a time of day still
        // yields its day.
        if (text.Length >= 10 && DateOnly.TryParse(text[..10], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day))
            return day.AddDays(-1);

        return DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-1));
    }

    public static string QueryUrl(string email, string password, string callsign,
        string api, DateOnly since)
    {
        // Values are percent-escaped in the join below; date parts have no zero padding, so month
        // 3 is sent as "3".
        var parts = new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
            ["callsign"] = callsign,
            ["api"] = api,
            ["startyear"] = since.Year.ToString(CultureInfo.InvariantCulture),
            ["startmonth"] = since.Month.ToString(CultureInfo.InvariantCulture),
            ["startday"] = since.Day.ToString(CultureInfo.InvariantCulture),
        };
        return Endpoint + "?" + string.Join('&', parts.Select(kv =>
            kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
    }

    public static bool IsJsonArray(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.TrimStart();
        // Only looks for a leading '[' and some later ']'; the JSON itself is not validated here.
        return trimmed.StartsWith('[') && trimmed.Contains(']');
    }

    public static IReadOnlyList<ClubLogMatch> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return Array.Empty<ClubLogMatch>();

        var results = new List<ClubLogMatch>();
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            // Rows must be arrays of at least five items: item 0 is the callsign, 2 the timestamp,
            // 3 the band id and 4 the mode; item 1 is not read.
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 5) continue;

            // An escaped slash becomes '/', then the callsign is trimmed and upper-cased; rows
            // with no callsign or an unparseable timestamp are dropped.
            var callsign = Token(row[0]).Replace("\\/", "/", StringComparison.Ordinal).Trim().ToUpperInvariant();
            var timestamp = Token(row[2]);
            if (string.IsNullOrWhiteSpace(callsign)
                || !DateTime.TryParse(timestamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var when)) continue;

            var band = BandFromId(Token(row[3]));
            var mode = Token(row[4]);
            // A JSON false in the mode slot arrives from Token as "false" and is treated as no
            // mode.
            if (string.Equals(mode, "false", StringComparison.OrdinalIgnoreCase)) mode = "";
            results.Add(new ClubLogMatch(callsign, band, mode.Trim().ToUpperInvariant(),
                new DateTimeOffset(DateTime.SpecifyKind(when, DateTimeKind.Utc))));
        }
        return results;
    }

    /// <summary>
    /// Reverses part of ClubLogApi.BandId: "70" gives "70CM", "20" gives "20M", and a blank id
    /// gives empty text.
    /// </summary>
    public static string BandFromId(string id) => id.Trim() switch
    {
        "70" => "70CM",
        "33" => "33CM",
        "23" => "23CM",
        "13" => "13CM",
        "9" => "9CM",
        "3" => "3CM",
        var value when !string.IsNullOrEmpty(value) => value + "M",
        _ => "",
    };

    /// <summary>
    /// Numbers keep their raw JSON text, so 20 becomes "20"; null, object and array items become
    /// empty text.
    /// </summary>
    private static string Token(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? "",
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => "",
    };
}
