using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Awards;

/// <summary>Derives the WPX prefix of a callsign.</summary>
public static partial class WpxPrefix
{
    /// <summary>
    /// This matches one to three leading characters plus the whole digit run, so "DL1ABC" gives
    /// "DL1" and "3DA0RS" gives "3DA0".
    /// </summary>
    [GeneratedRegex("^([A-Z0-9]{1,3}\\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex PrefixRx();

    public static string FromCall(string? callsign)
    {
        string call = (callsign ?? "").Trim().ToUpperInvariant();
        if (call.Length == 0) return "";

        int slash = call.IndexOf('/');
        if (slash > 0)
        {
            string left = call[..slash];
            string right = call[(slash + 1)..];
            // The shorter non-empty side of the slash is taken as the prefix source, except that a
            // portable marker after the slash (P, M, MM, AM, QRP) is never used. For example,
            // "G/DL1ABC" uses "G", and "DL1ABC/P" uses "DL1ABC". A tie keeps the left side.
            bool marker = right is "P" or "M" or "MM" or "AM" or "QRP";
            call = !marker && right.Length > 0 && right.Length < left.Length ? right : left;
        }

        var m = PrefixRx().Match(call);
        if (m.Success) return m.Groups[1].Value;

        // A call with no digit gets "0" appended to its first two letters, so "RAEM" gives "RA0".
        if (!call.Any(char.IsDigit))
            return call[..Math.Min(2, call.Length)] + "0";

        // This is reached when digits exist but the pattern cannot match from the start, for
        // example a call longer than three characters before its first digit.
        return call[..Math.Min(3, call.Length)];
    }
}
