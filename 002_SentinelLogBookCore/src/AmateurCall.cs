using System.Text.RegularExpressions;

namespace SentinelLogBook.Core;

/// <summary>Callsign shape rules shared by the DXCC mapper and the callbook.</summary>
public static class AmateurCall
{
    /// <summary>A prefix of one to three characters, a digit, then a suffix that ends in a letter.</summary>
    private static readonly Regex Complete =
        new("^(?=.*[A-Z])[A-Z0-9]{1,3}[0-9][A-Z0-9]*[A-Z]$", RegexOptions.CultureInvariant);

    /// <summary>True for a whole call such as K1ABC or 1A0KM; false for a prefix (W7, HC8, 3D2) or a suffix (P, MM).</summary>
    public static bool LooksComplete(string? part) =>
        Complete.IsMatch((part ?? "").Trim().ToUpperInvariant());

    /// <summary>The station's own call inside a portable form: EA8/G3ABC/P gives G3ABC. With no complete piece, the call as given.</summary>
    public static string Home(string? call)
    {
        var raw = (call ?? "").Trim().ToUpperInvariant();
        var best = "";
        foreach (var part in raw.Split('/', StringSplitOptions.RemoveEmptyEntries))
            if (LooksComplete(part) && part.Length > best.Length) best = part;
        return best.Length > 0 ? best : raw;
    }

    /// <summary>Whether two calls name the same station once portable prefixes and suffixes are set aside.</summary>
    public static bool SameStation(string? a, string? b)
    {
        var home = Home(a);
        return home.Length > 0 && home == Home(b);
    }
}
