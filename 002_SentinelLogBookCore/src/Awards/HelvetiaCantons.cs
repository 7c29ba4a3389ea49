/*
 * Holds the Swiss award's canton codes as a fixed lookup table that the static initializer builds
 * once and exposes only through a read-only interface.
 */
namespace SentinelLogBook.Core.Awards;

/// <summary>
/// The Swiss award's subdivision catalogue: the 26 cantons, including AI
/// (Appenzell Innerrhoden).
/// </summary>
public static class HelvetiaCantons
{
    /// <summary>
    /// Each of the 26 keys maps to itself, so a hit confirms the code and returns it unchanged; the
    /// ordinal comparer makes lookups case-sensitive, so "zh" finds nothing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Catalog =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AG"] = "AG",
            ["AI"] = "AI",
            ["AR"] = "AR",
            ["BE"] = "BE",
            ["BL"] = "BL",
            ["BS"] = "BS",
            ["FR"] = "FR",
            ["GE"] = "GE",
            ["GL"] = "GL",
            ["GR"] = "GR",
            ["JU"] = "JU",
            ["LU"] = "LU",
            ["NE"] = "NE",
            ["NW"] = "NW",
            ["OW"] = "OW",
            ["SG"] = "SG",
            ["SH"] = "SH",
            ["SO"] = "SO",
            ["SZ"] = "SZ",
            ["TG"] = "TG",
            ["TI"] = "TI",
            ["UR"] = "UR",
            ["VD"] = "VD",
            ["VS"] = "VS",
            ["ZG"] = "ZG",
            ["ZH"] = "ZH",
        };
}
