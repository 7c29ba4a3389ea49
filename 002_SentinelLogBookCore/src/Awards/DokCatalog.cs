namespace SentinelLogBook.Core.Awards;

/// <summary>
/// The district letters of the German DOK programme with their district
/// names, plus the VFDB-affiliate prefix Z.
/// </summary>
public static class DokCatalog
{
    /// <summary>The prefix of VFDB-affiliate DOKs.</summary>
    public const string VfdbAffiliatePrefix = "Z";

    public static readonly IReadOnlyDictionary<string, string> Catalog =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["A"] = "Baden",
            ["B"] = "Franken",
            ["C"] = "Oberbayern",
            ["D"] = "Berlin",
            ["E"] = "Hamburg",
            ["F"] = "Hessen",
            ["G"] = "Köln-Aachen",
            ["H"] = "Niedersachsen",
            ["I"] = "Nordsee",
            ["K"] = "Rheinland-Pfalz",
            ["L"] = "Ruhrgebiet",
            ["M"] = "Schleswig-Holstein",
            ["N"] = "Westfalen-Nord",
            ["O"] = "Westfalen-Süd",
            ["P"] = "Württemberg",
            ["Q"] = "Saar",
            ["R"] = "Nordrhein",
            ["S"] = "Sachsen",
            ["T"] = "Schwaben",
            ["U"] = "Bayern-Ost",
            ["V"] = "Mecklenburg-Vorpommern",
            ["W"] = "Sachsen-Anhalt",
            ["X"] = "Thüringen",
            ["Y"] = "Brandenburg",
        };
}
