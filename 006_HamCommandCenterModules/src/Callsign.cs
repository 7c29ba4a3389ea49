namespace HamCommandCenter.Modules;

/// <summary>Amateur callsign helpers: turning a decoded token into the station it names.</summary>
public static class Callsign
{
    /// <summary>Strip WSJT-X's hash decoration (<c>&lt;CALL&gt;</c>) from a heard token,
    /// returning the callsign itself.</summary>
    public static string StripHash(string? token)
    {
        // A null token reads as empty, so the result is never null and is always upper case.
        var c = (token ?? "").Trim().ToUpperInvariant();
        // Only a token wrapped at both ends is unwrapped here; the inner text is trimmed again, so
        // "< K1ABC >" gives "K1ABC".
        if (c.Length >= 2 && c[0] == '<' && c[^1] == '>') c = c[1..^1].Trim();
        // Any stray bracket left over is removed as well, so "K1ABC>" gives "K1ABC".
        return c.Replace("<", "", StringComparison.Ordinal).Replace(">", "", StringComparison.Ordinal);
    }

    /// <summary>A callsign reduced to the call that names its entity. Maritime and
    /// aeronautical mobile (<c>/MM</c>, <c>/AM</c>) stay whole; trailing location marks are
    /// dropped; a short letter-only first part keeps the whole call; otherwise the longer of
    /// the first and last parts wins.</summary>
    public static string Canonical(string? raw)
    {
        var c = (raw ?? "").Trim().ToUpperInvariant().Replace("<", "").Replace(">", "");
        if (!c.Contains('/')) return c;
        var parts = c.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A token made only of slashes splits to nothing and comes back as it was.
        if (parts.Count == 0) return c;
        if (parts[^1] is "MM" or "AM") return c;
        // Trailing location marks (P, QRP, LH, A, a lone digit) name no entity; strip the chain first.
        while (parts.Count > 1 && IsTrailingMark(parts[^1])) parts.RemoveAt(parts.Count - 1);
        // Once the marks are stripped, a single part is the call itself, so "K1ABC/P" gives
        // "K1ABC".
        if (parts.Count == 1) return parts[0];
        var first = parts[0];
        var second = parts[^1];
        // A short letter-only first part settles nothing on its own: the whole call stays.
        if (first.Length <= 4 && !first.Any(char.IsDigit)) return string.Join("/", parts);
        // When lengths tie, the first part wins, so "W1AB/VE3X" gives "W1AB".
        if (first.Length < second.Length) return second;
        return first;
    }

    /// <summary>A trailing location mark: a known short word, or at most one character.</summary>
    private static bool IsTrailingMark(string part) =>
        PortableSuffixes.Contains(part) || part.Length <= 1;

    /// <summary>
    /// A part of at most one character counts as a mark even when it is not listed here, because
    /// IsTrailingMark also tests the length.
    /// </summary>
    private static readonly string[] PortableSuffixes = ["P", "M", "QRP", "LH", "A", "B", "QRO"];

    /// <summary>Does a decoded token name a plausible callsign? Protocol words and noise are
    /// rejected; a base call passes, optionally with trailing location marks and one prefix
    /// or suffix affix. Hash brackets are stripped first.</summary>
    public static bool IsReal(string? token)
    {
        token = StripHash(token);
        // The length check runs after the brackets are stripped and before the marks are stripped.
        if (token.Length < 3 || token.Length > 12) return false;
        if (token is "CQ" or "QRZ" or "DE" or "RR73" or "RRR" or "73") return false;
        // Trailing location marks after a second slash are dropped before the affix check.
        while (true)
        {
            var last = token.LastIndexOf('/');
            // The loop stops once a single slash remains, so "K1ABC/P" keeps its "/P" and passes
            // as base plus affix.
            if (last <= 0 || token.IndexOf('/') == last) break;
            if (!IsTrailingMark(token[(last + 1)..])) break;
            token = token[..last];
        }
        var slash = token.IndexOf('/');
        if (slash < 0) return IsBaseCall(token);
        // More than one slash can remain only when the part before the last slash is not a mark.
        if (token.IndexOf('/', slash + 1) >= 0) return false;
        var a = token[..slash];
        var b = token[(slash + 1)..];
        // One side must be a base call, the other an affix.
        if (IsBaseCall(b) && IsCallAffix(a)) return true;
        return IsBaseCall(a) && IsCallAffix(b);
    }

    /// <summary>A callsign affix: 1–4 letters or digits.</summary>
    private static bool IsCallAffix(string text) =>
        text.Length is >= 1 and <= 4 && text.All(char.IsLetterOrDigit);

    private static bool IsBaseCall(string text)
    {
        if (text.Length is < 3 or > 7) return false;
        // Letters and digits only; the last digit splits prefix from suffix.
        var digit = -1;
        for (var i = 0; i < text.Length; i++)
        {
            // The loop records the last digit, so in "9A1AA" the split falls at index 2.
            if (char.IsDigit(text[i])) digit = i;
            else if (!char.IsLetter(text[i])) return false;
        }
        // A digit in first or last place leaves no prefix or no suffix, so "1ABC" and "ABC1" fail.
        if (digit <= 0 || digit >= text.Length - 1) return false;  // need a prefix AND a suffix letter
        var pre = digit;
        var course = text.Length - digit - 1;
        // 1–3 prefix characters, 1–4 suffix letters.
        if (pre is < 1 or > 3 || course is < 1 or > 4) return false;
        for (var i = digit + 1; i < text.Length; i++)
            if (!char.IsLetter(text[i])) return false;
        var prefix = text[..digit];
        // Allowed prefix shapes are L, LL, LD, DL and DLL, where L is a letter and D is a digit.
        return prefix.Length == 1
            ? char.IsLetter(prefix[0])
            : prefix.Length == 2
                ? char.IsLetter(prefix[0]) && char.IsLetterOrDigit(prefix[1])
                  || char.IsDigit(prefix[0]) && char.IsLetter(prefix[1])
                : char.IsDigit(prefix[0]) && char.IsLetter(prefix[1]) && char.IsLetter(prefix[2]);
    }
}
