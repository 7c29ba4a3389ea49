/*
 * Checks Worked All Britain grid references and reduces them to small squares. TryParse normalizes
 * the input and splits it into letters and an even run of digits. It picks the grid system from
 * the letter count and the three known square sets. ToWabSmallSquare and IsValidGridRef both build
 * on it.
 */
using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Awards;

/// <summary>
/// Extracts Worked All Britain grid squares from a grid reference of letters
/// followed by an even number of digits (at most 10).
/// </summary>
public static class WabGridCatalog
{
    public enum WabGridSystem { Ngr, Irish, Utm }

    /// <summary>National Grid 100 km squares.</summary>
    public static readonly IReadOnlySet<string> NgrLargeSquares = new HashSet<string>(new[]
    {
        "SV", "SW", "SX", "SY", "SZ", "TV", "SR", "SS", "ST", "SU", "TQ", "TR", "SM",
        "SN", "SO", "SP", "TL", "TM", "SH", "SJ", "SK", "TF", "TG", "SC", "SD", "SE",
        "TA", "NW", "NX", "NY", "NZ", "NR", "NS", "NT", "NU", "NL", "NM", "NN", "NO",
        "NF", "NG", "NH", "NJ", "NK", "NA", "NB", "NC", "ND", "HP", "HT", "HU", "HW",
        "HX", "HY", "HZ", "OV",
    }, StringComparer.Ordinal);

    /// <summary>Irish Grid single-letter squares.</summary>
    public static readonly IReadOnlySet<string> IrishLargeSquares = new HashSet<string>(new[]
    {
        "B", "C", "D", "F", "G", "H", "J", "L", "M", "N", "O", "Q", "R", "S", "T", "V", "W", "X",
    }, StringComparer.Ordinal);

    /// <summary>Two-letter UTM 100 km squares (WA/WV).</summary>
    public static readonly IReadOnlySet<string> UtmLargeSquares = new HashSet<string>(new[] { "WA", "WV" }, StringComparer.Ordinal);

    private static readonly Regex RawRefPattern = new("^([A-Z]+)(\\d*)$", RegexOptions.Compiled);

    /// <summary>Scheme is decided by large-square length and the known square sets.</summary>
    public static bool TryParse(string? raw, out WabGridSystem system, out string largeSquare, out string digits)
    {
        // The outputs are set first, so every false return leaves Ngr and two empty strings.
        system = WabGridSystem.Ngr; largeSquare = ""; digits = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Spaces anywhere are removed, so "SU 1234 5678" becomes "SU12345678".
        string key = raw.Trim().Replace(" ", "").ToUpperInvariant();
        var m = RawRefPattern.Match(key);
        if (!m.Success) return false;

        string letters = m.Groups[1].Value;
        string refDigits = m.Groups[2].Value;
        // The digits must split evenly into easting and northing; a bare large square with no
        // digits still passes.
        if (refDigits.Length % 2 != 0 || refDigits.Length > 10) return false;

        switch (letters.Length)
        {
            case 1:
                if (!IrishLargeSquares.Contains(letters)) return false;
                (system, largeSquare, digits) = (WabGridSystem.Irish, letters, refDigits);
                return true;
            case 2:
                // UTM squares are checked before the National Grid set, so WA and WV resolve to
                // Utm.
                if (UtmLargeSquares.Contains(letters)) { (system, largeSquare, digits) = (WabGridSystem.Utm, letters, refDigits); return true; }
                if (NgrLargeSquares.Contains(letters)) { (system, largeSquare, digits) = (WabGridSystem.Ngr, letters, refDigits); return true; }
                return false;
            default:
                return false;
        }
    }

    public static bool IsValidGridRef(string? raw) => TryParse(raw, out _, out _, out _);

    /// <summary>WAB small square: large square plus the leading easting and northing digits.</summary>
    public static string? ToWabSmallSquare(string? raw)
    {
        // Example: "SU12345678" gives easting "1234" and northing "5678", so the result is "SU15",
        // and an Irish "N1234" gives "N13". A bare square passes TryParse but has no digits, so it
        // returns null.
        if (!TryParse(raw, out _, out string big, out string digits)) return null;
        if (digits.Length == 0) return null;
        int half = digits.Length / 2;
        string easting = digits[..half], northing = digits[half..];
        return big + easting[..1] + northing[..1];
    }
}
