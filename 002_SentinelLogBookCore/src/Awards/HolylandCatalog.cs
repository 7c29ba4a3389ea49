/*
 * Holds the Holy Land award's region codes as a fixed lookup table, built once by the static
 * initializer and exposed read-only.
 */
namespace SentinelLogBook.Core.Awards;

/// <summary>
/// The region codes of the Holy Land award family.
/// </summary>
public static class HolylandCatalog
{
    /// <summary>
    /// All 23 keys map to themselves with no aliases; with the ordinal comparer only exact
    /// upper-case codes match.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Catalog =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AK"] = "AK",
            ["AS"] = "AS",
            ["AZ"] = "AZ",
            ["BL"] = "BL",
            ["BS"] = "BS",
            ["HB"] = "HB",
            ["HD"] = "HD",
            ["HF"] = "HF",
            ["HG"] = "HG",
            ["HS"] = "HS",
            ["JN"] = "JN",
            ["JS"] = "JS",
            ["KT"] = "KT",
            ["PT"] = "PT",
            ["RA"] = "RA",
            ["RH"] = "RH",
            ["RM"] = "RM",
            ["SM"] = "SM",
            ["TA"] = "TA",
            ["TK"] = "TK",
            ["YN"] = "YN",
            ["YZ"] = "YZ",
            ["ZF"] = "ZF",
        };
}
