namespace SentinelLogBook.Core.Awards;

/// <summary>
/// The Canadian provinces and territories, with the Ontario sections
/// (<c>GTA</c>, <c>ONE</c>, <c>ONN</c>, <c>ONS</c>) folded into <c>ON</c>.
/// </summary>
public static class CanadawardTerritories
{
    /// <summary>
    /// Keys are the codes as logged and values the province they count toward, so GTA, ONE, ONN and
    /// ONS all credit ON. Lookup is ordinal, so "on" or "gta" is not found.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Catalog =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AB"] = "AB",
            ["BC"] = "BC",
            ["MB"] = "MB",
            ["NB"] = "NB",
            ["NL"] = "NL",
            ["NS"] = "NS",
            ["NT"] = "NT",
            ["NU"] = "NU",
            ["ON"] = "ON",
            ["GTA"] = "ON",
            ["ONE"] = "ON",
            ["ONN"] = "ON",
            ["ONS"] = "ON",
            ["PE"] = "PE",
            ["QC"] = "QC",
            ["SK"] = "SK",
            ["YT"] = "YT",
        };
}
