using System;

namespace HamCommandCenter.Core;

public static class SpotMerge
{
    public const string OfficialSource = "SUMMIT";
    public const string AutospotSource = "DX";
    public const string SkimmerSource = "RBN";

    /// <summary>
    /// The identity of a spot for merging: callsign plus the spot's BAND and
    /// MODE strings, trimmed and upper-cased, so "10m"/"10M" or CW/cw
    /// collapse into one marker instead of rendering as two.
    /// </summary>
    public static string CanonicalKey(string callsign, string band, string mode)
        => (callsign ?? "").Trim().ToUpperInvariant() + "|" +
          (band ?? "").Trim().ToUpperInvariant() + "|" +
          (mode ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// How much to trust a spot by its source: SUMMIT highest, then DX,
    /// then RBN; any other source ranks lowest. Exact match after trimming
    /// and upper-casing.
    /// </summary>
    public static int SourcePriority(string? source)
    {
        // Null and blank sources rank 0, the same as unknown ones.
        var s = (source ?? "").Trim().ToUpperInvariant();
        if (s == OfficialSource) return 3;
        if (s == AutospotSource) return 2;
        if (s == SkimmerSource) return 1;
        return 0;
    }

    /// <summary>
    /// An incoming spot replaces the current one unless its source is less
    /// trusted than the current spot's source.
    /// </summary>
    public static bool ShouldReplace(Spot? existing, Spot incoming)
    {
        if (existing is null)
        {
            return true;
        }

        // Equal priority replaces, so the newest report from a same-rank source always wins; only
        // a strictly lower rank is rejected.
        if (SourcePriority(incoming.Source) < SourcePriority(existing.Source))
        {
            // A less-trusted observation must not replace the winning source.
            return false;
        }

        return true;
    }
}
