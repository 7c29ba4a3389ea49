using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core.Radio;

/// <summary>One TCP transaction = one Hamlib daemon client handler. Never split getter batches.</summary>
public static class CatBatch
{
    /// <summary>Leading CAT cmd (2 chars; <c>RM1</c>–<c>RM9</c> is 3).</summary>
    public static string Prefix(string sentence)
    {
        var s = (sentence ?? "").Trim().TrimEnd(';');
        // RM meter queries carry a digit, so RM5 and RM6 have different prefixes and their replies
        // are paired apart.
        if (s.StartsWith("RM", StringComparison.OrdinalIgnoreCase) && s.Length >= 3)
            return s[..3].ToUpperInvariant();
        return s.Length >= 2 ? s[..2].ToUpperInvariant() : s.ToUpperInvariant();
    }

    /// <summary>Split a requestBatch string on <c>;</c>.</summary>
    public static IReadOnlyList<string> Split(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        return text.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim() + ";")
            .Where(part => part.Length > 1)
            .ToArray();
    }

    /// <summary>Map Hamlib replies back to the sentences we asked (reads only).</summary>
    public static Dictionary<string, string> Pair(IReadOnlyList<string> asks, IReadOnlyList<string> replies)
    {
        // Keys are case-insensitive, so repeated asks share one entry, and the last one written
        // wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var used = new bool[replies.Count];
        foreach (var ask in asks)
        {
            // Writes map to an empty string and never consume a reply.
            if (ScuUdpLink.CatIsWrite(ask)) { map[ask] = ""; continue; } // no reply expected
            var pre = Prefix(ask);
            var reply = "";
            for (var i = 0; i < replies.Count; i++)
            {
                if (used[i]) continue;
                // Replies are matched by prefix in arrival order, with each used at most once, so
                // two asks with the same prefix take successive replies.
                if (!Prefix(replies[i]).Equals(pre, StringComparison.OrdinalIgnoreCase)) continue;
                used[i] = true;
                reply = replies[i];
                break;
            }
            map[ask] = reply;
        }
        return map;
    }

    /// <summary>True when every read ask has a non-empty matching reply (write replies ignored).</summary>
    public static bool ReadsSatisfied(IReadOnlyList<string> asks, IReadOnlyList<string> replies)
    {
        var reads = asks.Where(a => !string.IsNullOrEmpty(a) && !ScuUdpLink.CatIsWrite(a)).ToArray();
        if (reads.Length == 0) return true;
        var map = Pair(reads, replies);
        foreach (var ask in reads)
        {
            if (!map.TryGetValue(ask, out var body) || body.Length == 0) return false;
        }
        return true;
    }
}
