namespace SentinelLogBook.Core.Radio;

/// <summary>Maidenhead locator text.</summary>
public static class Maidenhead
{
    /// <summary>A locator as it is shown: field letters upper, subsquare letters lower ("fn31PR" gives "FN31pr").</summary>
    public static string Display(string? grid)
    {
        var g = (grid ?? "").Trim();
        if (g.Length == 0) return "";
        var chars = g.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            chars[i] = (i % 4) switch
            {
                0 or 1 when i < 2 => char.ToUpperInvariant(chars[i]),
                0 or 1 => char.ToLowerInvariant(chars[i]),
                _ => chars[i],
            };
        return new string(chars);
    }
}
