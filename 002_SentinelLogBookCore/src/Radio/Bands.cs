using System.Globalization;

namespace SentinelLogBook.Core.Radio;

/// <summary>Amateur band table (ADIF band names, lowest and highest MHz) and the band rules built on it.</summary>
public static class Bands
{
    /// <summary>ADIF bands in frequency order: name, lower and upper edge in MHz.</summary>
    public static readonly IReadOnlyList<(string Name, double Lo, double Hi)> Mhz =
    [
        ("2190m", 0.1357, 0.1378), ("630m", 0.472, 0.479), ("560m", 0.501, 0.504),
        ("160m", 1.8, 2.0), ("80m", 3.5, 4.0), ("60m", 5.06, 5.45), ("40m", 7.0, 7.3),
        ("30m", 10.1, 10.15), ("20m", 14.0, 14.35), ("17m", 18.068, 18.168), ("15m", 21.0, 21.45),
        ("12m", 24.89, 24.99), ("10m", 28.0, 29.7), ("8m", 40.0, 45.0), ("6m", 50.0, 54.0),
        ("5m", 54.000001, 69.9), ("4m", 70.0, 71.0), ("2m", 144.0, 148.0), ("1.25m", 222.0, 225.0),
        ("70cm", 420.0, 450.0), ("33cm", 902.0, 928.0), ("23cm", 1240.0, 1300.0), ("13cm", 2300.0, 2450.0),
        ("9cm", 3300.0, 3500.0), ("6cm", 5650.0, 5925.0), ("3cm", 10000.0, 10500.0), ("1.25cm", 24000.0, 24250.0),
        ("6mm", 47000.0, 47200.0), ("4mm", 75500.0, 81000.0), ("2.5mm", 119980.0, 123000.0),
        ("2mm", 134000.0, 149000.0), ("1mm", 241000.0, 250000.0), ("submm", 300000.0, 7500000.0),
    ];

    /// <summary>Cabrillo's band column for a QSO line with no usable frequency.</summary>
    public static readonly IReadOnlyDictionary<string, string> ToCabrilloKhz = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["160m"] = "1800", ["80m"] = "3500", ["40m"] = "7000", ["20m"] = "14000", ["15m"] = "21000", ["10m"] = "28000",
        ["6m"] = "50", ["4m"] = "70", ["2m"] = "144", ["1.25m"] = "222", ["70cm"] = "432", ["33cm"] = "902",
        ["23cm"] = "1.2G", ["13cm"] = "2.3G", ["9cm"] = "3.4G", ["6cm"] = "5.7G", ["3cm"] = "10G", ["1.25cm"] = "24G",
        ["6mm"] = "47G", ["4mm"] = "75G", ["2.5mm"] = "122G", ["2mm"] = "134G", ["1mm"] = "241G",
    };

    private static readonly Dictionary<string, string[]> Groups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HF"] = ["160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m"],
        ["WARC"] = ["60m", "30m", "17m", "12m"],
        ["VHF"] = ["6m", "4m", "2m", "1.25m"],
        ["UHF"] = ["70cm", "33cm", "23cm"],
    };

    private static string? Known(string? band)
    {
        var b = (band ?? "").Trim().Replace(" ", "").ToLowerInvariant();
        foreach (var row in Mhz)
            if (row.Name == b) return row.Name;
        return null;
    }

    /// <summary>The ADIF band name (lowercase) for a band text, else the band of the frequency (MHz text),
    /// else the trimmed, lowercased text itself ("" when both are empty).</summary>
    public static string Canonical(string? band, string? freq = null)
    {
        if (Known(band) is { } name) return name;
        if (FromFreqField(freq) is { Length: > 0 } byFreq) return byFreq;
        return (band ?? "").Trim().Replace(" ", "").ToLowerInvariant();
    }

    /// <summary>Uppercase band text ("20M"): a known band by its name, anything else as given.</summary>
    public static string Normalize(string? band) =>
        (Known(band) ?? (band ?? "").Trim().Replace(" ", "")).ToUpperInvariant();

    /// <summary>The band holding a frequency in MHz, or "" outside every band.</summary>
    public static string FromMhz(double mhz)
    {
        foreach (var row in Mhz)
            if (mhz >= row.Lo && mhz <= row.Hi) return row.Name;
        return "";
    }

    /// <summary>The band of an ADIF FREQ value (MHz text), or "" when it does not parse.</summary>
    public static string FromFreqField(string? freq) =>
        double.TryParse(freq, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) && mhz > 0 ? FromMhz(mhz) : "";

    /// <summary>MHz text to whole hertz; null when empty, unreadable or not positive.</summary>
    public static long? ToHz(string? mhzText) =>
        double.TryParse(mhzText, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) && mhz > 0
            ? (long)Math.Round(mhz * 1_000_000d)
            : null;

    /// <summary>Hertz to ADIF MHz text (14074000 gives "14.074"); "" for null.</summary>
    public static string HzToMhz(long? hz) =>
        hz is { } h ? (h / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture) : "";

    /// <summary>The bands a query names: a group (HF, WARC, VHF, UHF) gives its members, a band itself.</summary>
    public static IReadOnlyList<string> ResolveQuery(string? band)
    {
        if (Groups.TryGetValue((band ?? "").Trim(), out var members)) return members;
        var one = Canonical(band);
        return one.Length == 0 ? [] : [one];
    }
}
