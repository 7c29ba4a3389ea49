/*
 * Holds the Italian province codes used for WAIP matching as a lookup that ignores case. Each code
 * maps to itself, so looking it up in any casing returns its uppercase form.
 */
namespace SentinelLogBook.Core.Awards;

/// <summary>Italian province codes for WAIP matching.</summary>
public static class WaipEntities
{
    /// <summary>
    /// The comparer applies to keys only, and every value is stored uppercase, so a caller that
    /// keeps the looked-up value gets a normalized code. For example, "pa" finds the entry and
    /// yields "PA". To add a code, add one entry whose key and value are the same uppercase string.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["AG"] = "AG", ["AL"] = "AL", ["AN"] = "AN", ["AO"] = "AO", ["AP"] = "AP", ["AQ"] = "AQ",
        ["AR"] = "AR", ["AT"] = "AT", ["AV"] = "AV", ["BA"] = "BA", ["BG"] = "BG", ["BI"] = "BI",
        ["BL"] = "BL", ["BN"] = "BN", ["BO"] = "BO", ["BR"] = "BR", ["BS"] = "BS", ["BT"] = "BT",
        ["BZ"] = "BZ", ["CA"] = "CA", ["CB"] = "CB", ["CE"] = "CE", ["CH"] = "CH", ["CL"] = "CL",
        ["CN"] = "CN", ["CO"] = "CO", ["CR"] = "CR", ["CS"] = "CS", ["CT"] = "CT", ["CZ"] = "CZ",
        ["EN"] = "EN", ["FC"] = "FC", ["FE"] = "FE", ["FG"] = "FG", ["FI"] = "FI", ["FM"] = "FM",
        ["FR"] = "FR", ["GE"] = "GE", ["GO"] = "GO", ["GR"] = "GR", ["IM"] = "IM", ["IS"] = "IS",
        ["KR"] = "KR", ["LC"] = "LC", ["LE"] = "LE", ["LI"] = "LI", ["LO"] = "LO", ["LT"] = "LT",
        ["LU"] = "LU", ["MB"] = "MB", ["MC"] = "MC", ["ME"] = "ME", ["MI"] = "MI", ["MN"] = "MN",
        ["MO"] = "MO", ["MS"] = "MS", ["MT"] = "MT", ["NA"] = "NA", ["NO"] = "NO", ["NU"] = "NU",
        ["OG"] = "OG", ["OR"] = "OR", ["OT"] = "OT", ["PA"] = "PA", ["PC"] = "PC", ["PD"] = "PD",
        ["PE"] = "PE", ["PG"] = "PG", ["PI"] = "PI", ["PN"] = "PN", ["PO"] = "PO", ["PR"] = "PR",
        ["PT"] = "PT", ["PU"] = "PU", ["PV"] = "PV", ["PZ"] = "PZ", ["RA"] = "RA", ["RC"] = "RC",
        ["RE"] = "RE", ["RG"] = "RG", ["RI"] = "RI", ["RM"] = "RM", ["RN"] = "RN", ["RO"] = "RO",
        ["SA"] = "SA", ["SI"] = "SI", ["SO"] = "SO", ["SP"] = "SP", ["SR"] = "SR", ["SS"] = "SS",
        ["SU"] = "SU", ["SV"] = "SV", ["TA"] = "TA", ["TE"] = "TE", ["TN"] = "TN", ["TO"] = "TO",
        ["TP"] = "TP", ["TR"] = "TR", ["TS"] = "TS", ["TV"] = "TV", ["UD"] = "UD", ["VA"] = "VA",
        ["VB"] = "VB", ["VC"] = "VC", ["VE"] = "VE", ["VI"] = "VI", ["VR"] = "VR", ["VS"] = "VS",
        ["VT"] = "VT", ["VV"] = "VV",
    };
}
