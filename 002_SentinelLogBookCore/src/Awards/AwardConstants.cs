namespace SentinelLogBook.Core.Awards;

/// <summary>The fixed lists the award rules rest on.</summary>
public static class AwardConstants
{
    /// <summary>Channels whose confirmation counts as LoTW credit.</summary>
    public static readonly IReadOnlyList<string> LotwChannels = ["lotw"];

    /// <summary>Every channel that can confirm a contact.</summary>
    public static readonly IReadOnlyList<string> AnyChannels = ["lotw", "card", "eqsl", "qrz", "clublog", "dcl"];

    /// <summary>Confirmation statuses that count as confirmed.</summary>
    public static readonly IReadOnlySet<string> ConfirmedStatuses =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "confirmed", "verified" };

    /// <summary>The DXCC Challenge bands (160 m to 6 m).</summary>
    public static readonly IReadOnlyList<string> ChallengeBands = ["160M", "80M", "40M", "30M", "20M", "17M", "15M", "12M", "10M", "6M"];

    /// <summary>The five bands of 5-Band DXCC.</summary>
    public static readonly IReadOnlyList<string> FiveBandDxcc = ["80M", "40M", "20M", "15M", "10M"];

    /// <summary>The three mode legs of DXCC Trident and Triple Play WAS.</summary>
    public static readonly IReadOnlyList<string> TridentModes = ["CW", "PHONE", "DATA"];

    /// <summary>ADIF DXCC codes that are no entity: none (0) and the non-DXCC codes.</summary>
    public static readonly IReadOnlySet<int> InvalidDxcc = new HashSet<int> { 0, 997, 998, 999, 1000 };

    /// <summary>Entities whose contacts count for WAS: USA, Alaska, Hawaii.</summary>
    public static readonly IReadOnlySet<int> WasDxcc = new HashSet<int> { 291, 6, 110 };

    /// <summary>The fifty US states by their ADIF codes.</summary>
    public static readonly IReadOnlySet<string> UsStates = new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AL", "AK", "AZ", "AR", "CA", "CO", "CT", "DE", "FL", "GA", "HI", "ID", "IL", "IN", "IA", "KS", "KY",
        "LA", "ME", "MD", "MA", "MI", "MN", "MS", "MO", "MT", "NE", "NV", "NH", "NJ", "NM", "NY", "NC", "ND",
        "OH", "OK", "OR", "PA", "RI", "SC", "SD", "TN", "TX", "UT", "VT", "VA", "WA", "WV", "WI", "WY",
    };

    /// <summary>How strong a contact's credit is, weakest first.</summary>
    public static readonly IReadOnlyDictionary<string, int> CreditRank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["worked"] = 1, ["uploaded"] = 2, ["confirmed_any"] = 3, ["confirmed_lotw"] = 4,
    };
}
