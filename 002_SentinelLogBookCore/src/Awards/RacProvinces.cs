/*
 * Provides a static lookup of thirteen two-letter codes, each mapped to itself.
 */
namespace SentinelLogBook.Core.Awards;

public static class RacProvinces
{
    /// <summary>
    /// The default comparer is ordinal, so lookups are case-sensitive and "on" finds nothing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Catalog = new Dictionary<string, string>
    {
        ["AB"] = "AB", ["BC"] = "BC", ["MB"] = "MB", ["NB"] = "NB", ["NL"] = "NL",
        ["NS"] = "NS", ["NT"] = "NT", ["NU"] = "NU", ["ON"] = "ON", ["PE"] = "PE",
        ["QC"] = "QC", ["SK"] = "SK", ["YT"] = "YT",
    };
}
