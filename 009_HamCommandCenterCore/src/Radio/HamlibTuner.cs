/*
 * Decides whether a rig's tuner can be driven through rigctld. A model number in a fixed set
 * answers yes at once; otherwise the rig name is reduced to uppercase letters and digits and
 * tested for any of a list of substrings. An empty or whitespace name gives false unless the model
 * number matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Whether a given rig's tuner can be driven through Hamlib's rigctld, decided by model number or by name.
/// </summary>
public static class HamlibTuner
{
    /// <summary>
    /// Model numbers accepted without looking at the name.
    /// </summary>
    private static readonly HashSet<int> Ids = new()
    {
        1035,
        1036,
        1040,
        1042,
        1044,
        1049,
        2014,
        3046,
        3057,
        3063,
        3073,
        3094,
    };

    public static bool Supports(int modelId, string rigName)
    {
        if (Ids.Contains(modelId))
        {
            return true;
        }
        // Comparing the compacted name lets names written with spaces, dashes or lowercase match
        // the same pattern, and the substring test still matches names with extra prefixes or
        // suffixes.
        var compact = Compact(rigName);
        return compact.Length > 0 && (
            compact.Contains("746PRO", StringComparison.Ordinal) ||
            compact.Contains("IC7400", StringComparison.Ordinal) ||
            compact.Contains("756PROIII", StringComparison.Ordinal) ||
            compact.Contains("756PRO3", StringComparison.Ordinal) ||
            compact.Contains("IC7300", StringComparison.Ordinal) ||
            compact.Contains("IC7600", StringComparison.Ordinal) ||
            compact.Contains("FT991", StringComparison.Ordinal) ||
            compact.Contains("FT891", StringComparison.Ordinal) ||
            compact.Contains("FTDX101", StringComparison.Ordinal) ||
            (compact.Contains("FTDX10", StringComparison.Ordinal) && !compact.Contains("FTDX101", StringComparison.Ordinal)) ||
            (compact.Contains("FT710", StringComparison.Ordinal) && !compact.Contains("FT7100", StringComparison.Ordinal)) ||
            compact.Contains("TS2000", StringComparison.Ordinal) ||
            compact.Contains("TSB2000", StringComparison.Ordinal));
    }

    private static string Compact(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }
        // For example, " ab-12 x " becomes "AB12X"; only characters for which char.IsLetterOrDigit
        // is true are kept.
        return new string(name.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
