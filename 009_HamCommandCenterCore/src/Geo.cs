namespace HamCommandCenter.Core;

using System.Buffers;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

public static partial class Geo
{
    public const double EarthRadiusKm = 6371.0;
    /// <summary>Wideband receive lower limit — NOT amateur (RX may tune below the 2200 m ham band).</summary>
    public const ulong RxMinHz = 9_000;
    /// <summary>Wideband receive upper limit (6 GHz). Amateur-spectrum emissions above ~1296 MHz are experimental.</summary>
    public const ulong RxMaxHz = 6_000_000_000;
    public const double EsLayerHeightKm = 105;      // nominal E-layer for flat approx

    public static double ToRadians(double deg) => deg * Math.PI / 180.0;
    public static double ToDegrees(double rad) => rad * 180.0 / Math.PI;
    public static double NormalizeLongitude(double lon)
    {
        while (lon > 180) lon -= 360;
        while (lon < -180) lon += 360;
        return lon;
    }

    // MARK: Maidenhead / bands

    [GeneratedRegex("^[A-R]{2}(?:[0-9]{2}(?:[A-X]{2}(?:[0-9]{2})?)?)?$", RegexOptions.IgnoreCase)]
    private static partial Regex MaidenheadRegex();

    public static bool IsValidMaidenhead(string grid) => MaidenheadRegex().IsMatch(grid.Trim());

    public static LatLon? MaidenheadToCenter(string grid)
    {
        grid = grid.Trim().ToUpperInvariant();
        if (!IsValidMaidenhead(grid)) return null;
        // Idx returns the raw UTF-16 code, so each step subtracts 'A' or '0' itself. The input was
        // upper-cased first, so lower-case letters never reach this point.
        int Idx(char c) => c;
        // Fields are 20° of longitude by 10° of latitude, counted from -180/-90. Example: "JN"
        // gives lon (9*20)-180 = 0 and lat (13*10)-90 = 40.
        double lon = (Idx(grid[0]) - 'A') * 20 - 180;
        double lat = (Idx(grid[1]) - 'A') * 10 - 90;
        double lonSize = 20, latSize = 10;
        if (grid.Length >= 4)
        {
            lon += (Idx(grid[2]) - '0') * 2;
            lat += (Idx(grid[3]) - '0') * 1;
            lonSize = 2; latSize = 1;
        }
        if (grid.Length >= 6)
        {
            // Subsquares split the 2°×1° square into 24×24 cells, which are 5′ of longitude by
            // 2.5′ of latitude.
            lon += (Idx(grid[4]) - 'A') * (2.0 / 24.0);
            lat += (Idx(grid[5]) - 'A') * (1.0 / 24.0);
            lonSize = 2.0 / 24; latSize = 1.0 / 24;
        }
        if (grid.Length >= 8)
        {
            // The extended square divides the current cell size by 10, so it relies on lonSize and
            // latSize already holding the subsquare size set above.
            lon += (Idx(grid[6]) - '0') * (lonSize / 10);
            lat += (Idx(grid[7]) - '0') * (latSize / 10);
            lonSize /= 10; latSize /= 10;
        }
        // The result is the cell centre, not its south-west corner. Example: "JN58" gives lon 10+1
        // = 11 and lat 48+0.5 = 48.5.
        return new LatLon(lat + latSize / 2, lon + lonSize / 2);
    }

    /// <summary>Compute a Maidenhead grid square from latitude/longitude. The
    /// inverse of MaidenheadToCenter. length = 4 (field+square) or 6 (field+square+subsquare).</summary>
    public static string LatLonToMaidenhead(double lat, double lon, int length = 6)
    {
        lon = NormalizeLongitude(lon);
        // This keeps lat below +90 so the field index stays at most 17 ('R'). A pole value would
        // otherwise give index 18.
        lat = Math.Clamp(lat, -89.999999999, 89.999999999);
        lon += 180; lat += 90;
        // Each clamp guards against floating-point rounding at cell edges that could push an index
        // one past its letter or digit range.
        int f0 = Math.Clamp((int)(lon / 20), 0, 17);
        int f1 = Math.Clamp((int)(lat / 10), 0, 17);
        lon -= f0 * 20; lat -= f1 * 10;
        int s0 = Math.Clamp((int)(lon / 2), 0, 9);
        int s1 = Math.Clamp((int)lat, 0, 9);
        lon -= s0 * 2; lat -= s1;
        // Multiplying by 12 equals dividing by 2/24 (the subsquare width in degrees of longitude).
        // Latitude uses 24 because the remaining square is 1° tall.
        int ss0 = Math.Clamp((int)(lon * 12), 0, 23);
        int ss1 = Math.Clamp((int)(lat * 24), 0, 23);
        string full = string.Create(6, (f0, f1, s0, s1, ss0, ss1), (span, x) =>
        {
            span[0] = (char)('A' + x.Item1); span[1] = (char)('A' + x.Item2);
            span[2] = (char)('0' + x.Item3); span[3] = (char)('0' + x.Item4);
            span[4] = (char)('A' + x.Item5); span[5] = (char)('A' + x.Item6);
        });
        // Any length other than 4 returns 6 characters. Values of 8 or more are not produced, even
        // though MaidenheadToCenter accepts them.
        length = length <= 4 ? 4 : 6;
        return full.Substring(0, length);
    }

    /// <summary>Band label from a frequency in kHz (amateur bands).</summary>
    public static string BandName(double frequencyKhz) => frequencyKhz switch
    {
        >= 135 and < 138 => "2200m",
        >= 470 and < 480 => "630m",
        >= 1800 and < 2000 => "160m",
        >= 3500 and < 4000 => "80m",
        >= 5350 and < 5450 => "60m",
        >= 7000 and < 7300 => "40m",
        >= 10100 and < 10150 => "30m",
        >= 14000 and < 14350 => "20m",
        >= 18068 and < 18168 => "17m",
        >= 21000 and < 21450 => "15m",
        >= 24890 and < 24990 => "12m",
        >= 28000 and < 29700 => "10m",
        >= 40000 and < 45000 => "8m",
        >= 50000 and < 54000 => "6m",
        >= 69000 and < 71000 => "4m",
        >= 144000 and < 148000 => "2m",
        >= 219000 and < 225000 => "1.25m",
        >= 420000 and < 450000 => "70cm",
        >= 902000 and < 928000 => "33cm",
        >= 1240000 and < 1300000 => "23cm",
        >= 2300000 and < 2450000 => "13cm",
        >= 3300000 and < 3500000 => "9cm",
        >= 5650000 and < 5925000 => "5cm",
        >= 10000000 and < 10500000 => "3cm",
        >= 24000000 and < 24250000 => "1.2cm",
        _ => "—"
    };

    /// <summary>Amateur-allocation dial/center — not arbitrary receive tuning.</summary>
    public static bool IsAmateurBand(double frequencyKhz) => BandName(frequencyKhz) != "—";
    /// <summary>Hz form of <see cref="IsAmateurBand"/> (QSO frequency field).</summary>
    public static bool IsAmateurHz(ulong hz) => hz >= 1_000 && IsAmateurBand(hz / 1000.0);
    /// <summary>Wideband receive range — 9 kHz … 6 GHz.</summary>
    public static bool IsReceivableHz(ulong hz) => hz >= RxMinHz && hz <= RxMaxHz;
    /// <summary>Normalize a raw frequency number to kHz when it looks like MHz
    /// (below 250 as MHz → kHz). Values already in kHz stay untouched.</summary>
    public static double NormalizeToKhz(double n)
    {
        // Zero and negative values map to 0 rather than being read as a frequency.
        if (n <= 0) return 0;
        // The raw value is tried as kHz first, so an in-band kHz figure such as 7074 is never
        // multiplied.
        if (IsAmateurBand(n)) return n;
        double asKhz = n * 1000.0;
        if (IsAmateurBand(asKhz)) return asKhz;
        // For an out-of-band value, numbers below 250 are read as MHz. Example: 100 becomes 100000
        // kHz, while 300 stays 300.
        return n < 250 ? asKhz : n;
    }

    // MARK: Mode & spot inference

    /// <summary>QSO log ADIF mode for the active VFO — narrow by band.</summary>
    public static string DeriveLogMode(double frequencyKhz)
    {
        // Digital dial matches work on EVERY band.
        string fromDial = ModeFromFrequency(frequencyKhz);
        // FT8, FT4 and window matches from ModeFromFrequency take priority over the FM default on
        // VHF/UHF below.
        if (fromDial.Length > 0) return fromDial;

        // 2 m / 70 cm are classically FM simplex — keep FM unless a digital dial matched above.
        if (frequencyKhz >= 144000 && frequencyKhz < 148000) return "FM";
        if (frequencyKhz >= 219000 && frequencyKhz < 225000) return "FM";
        if (frequencyKhz >= 420000 && frequencyKhz < 450000) return "FM";

        // Frequencies outside the amateur bands return "" rather than a guessed sideband.
        return IsAmateurBand(frequencyKhz) ? PhoneSideband(frequencyKhz) : "";
    }

    public static string NormBand(string? band)
    {
        string b = (band ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        // Labels ending in "m" or "cm" of up to 6 characters pass through unchecked. Longer ones
        // fall to numeric parsing, which fails for them and returns the text as given.
        if (b.EndsWith("m") || b.EndsWith("cm")) if (b.Length <= 6) return b;
        if (double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double mhz))
            return BandName(mhz < 250 ? mhz * 1000 : mhz);
        return b;
    }

    public static string NormMode(string? mode)
    {
        string m = (mode ?? "").Trim();
        if (m.Length == 0) return "";
        // Data engines & user marker tokens collapse to the plain ADIF mode;
        // phone sidebands collapse to SSB.
        string plain = DigiProtocol.LogName(m);
        // Sideband and voice synonyms fold to the ADIF mode "SSB" after DigiProtocol has mapped
        // engine names.
        if (plain is "USB" or "LSB" or "PHONE" or "VOICE" or "FONIA") return "SSB";
        return plain;
    }

    /// <summary>Score sheet mode: SSB|CW|"".</summary>
    public static string ScoreMode(string? mode)
    {
        string m = DigiProtocol.DisplayName(mode);
        if (m is "USB" or "LSB" or "PHONE") return "SSB";
        if (m is "DIGI" or "DATA" or "PKT" or "PKTUSB" or "DIGITAL") return "";  // ignore ancillary labels
        return m;
    }

    /// <summary>Mid-phone window center (kHz) for an IARU-style band label.</summary>
    public static double PhoneCenterKhz(string band) => band switch
    {
        "160m" => 1900,
        "80m" => 3750,
        "60m" => 5354,
        "40m" => 7200,
        "30m" => 10118,
        "20m" => 14200,
        "17m" => 18120,
        "15m" => 21250,
        "12m" => 24950,
        "10m" => 28400,
        "8m" => 40680,
        "6m" => 50150,
        "4m" => 70200,
        "2m" => 144200,
        "1.25m" => 222100,
        "70cm" => 432200,
        "33cm" => 902100,
        "23cm" => 1296200,
        "13cm" => 2304100,
        "2200m" => 136.5,
        "630m" => 475,
        _ => 14200,
    };

    /// <summary>
    /// These are CW window centres per band label. Unknown labels fall back to 20 m (14040).
    /// </summary>
    public static double CwCenterKhz(string band) => band switch
    {
        "160m" => 1830,
        "80m" => 3550,
        "60m" => 5352,
        "40m" => 7028,
        "30m" => 10118,
        "20m" => 14040,
        "17m" => 18080,
        "15m" => 21040,
        "12m" => 24900,
        "10m" => 28040,
        "8m" => 40050,
        "6m" => 50090,
        "4m" => 70050,
        "2m" => 144050,
        "1.25m" => 222050,
        "70cm" => 432050,
        "33cm" => 902050,
        "23cm" => 1296050,
        "13cm" => 2304050,
        "2200m" => 136.0,
        "630m" => 472.5,
        _ => 14040,
    };

    /// <summary>What mode to show / send for a cluster spot.</summary>
    public static string InferSpotMode(string? comment, string? explicitMode,
                                       string? source, double frequencyKhz,
                                       string? spotter = null)
    {
        string m = (explicitMode ?? "").Trim().ToUpperInvariant();
        // An explicit mode is trusted only if it is in the known spot-mode list. Otherwise
        // inference continues from the comment.
        if (IsKnownSpotMode(m)) return CanonicalSpotMode(m);

        string c = (comment ?? "").ToUpperInvariant();
        var tok = ModeTokenRegex().Match(c);
        // The first mode word found in the comment wins. USB and LSB are reported as SSB.
        if (tok.Success) return CanonicalSpotMode(tok.Groups[1].Value.ToUpperInvariant());

        // RBN spots come from CW skimmers, so they are treated as CW before any frequency test.
        if (string.Equals(source, "RBN", StringComparison.OrdinalIgnoreCase)) return "CW";

        // FT8/FT4 dial and window matches come before the skimmer and CW-segment checks. This way
        // a skimmer spot on an FT8 dial still reads as FT8.
        string fromFreq = ModeFromFrequency(frequencyKhz);
        if (fromFreq.Length > 0) return fromFreq;

        if (IsSkimmerSpotter(spotter)) return "CW";

        // Inside a CW segment with no FT8/FT4 digital frequency match, prefer CW
        string byWindow = ModeFromCwSegment(frequencyKhz);
        if (byWindow.Length > 0) return byWindow;

        // HF phone bands: infer SSB from the band plan.
        if (IsHfPhoneBand(frequencyKhz)) return "SSB";

        // An empty result means no mode could be inferred. Callers get "" rather than a guess.
        return "";
    }

    public static bool IsSkimmerSpotter(string? spotter)
    {
        string c = (spotter ?? "").Trim().ToUpperInvariant();
        if (c.Length == 0) return false;
        // Suffixes "-#", "-S" and "#", or the word SKIMMER anywhere, mark a spotter as a skimmer.
        // The comparison is case-insensitive because of the upper-casing above.
        return c.EndsWith("-#", StringComparison.Ordinal)
            || c.EndsWith("-S", StringComparison.Ordinal)
            || c.EndsWith('#')
            || c.Contains("SKIMMER", StringComparison.Ordinal);
    }

    /// <summary>
    /// The upper bounds stop where the DigitalWindows entries begin (for example 7046, 14070 and
    /// 50310). A frequency that reaches here is therefore outside those windows.
    /// </summary>
    static string ModeFromCwSegment(double khz) => khz switch
    {
        >= 1810 and < 1838 or
        >= 3500 and < 3570 or
        >= 7000 and < 7046 or
        >= 10100 and < 10130 or
        >= 14000 and < 14070 or
        >= 18068 and < 18095 or
        >= 21000 and < 21070 or
        >= 24890 and < 24912 or
        >= 28000 and < 28070 or
        >= 50000 and < 50310 => "CW",
        _ => "",
    };

    /// <summary>Normalise a spot/toolbar mode to the rig's CAT mode token.</summary>
    public static string CatModeForSpot(string? spotMode, double frequencyKhz)
    {
        string m = (spotMode ?? "").Trim().ToUpperInvariant();
        if (m is "USB" or "LSB") return m;
        if (m is "CW" or "CW-R" or "CWR") return "CW";
        if (m == "AM") return "AM";
        if (m == "FM") return "FM";
        // All digital modes, including marker tokens, map to the data sideband token "PKTUSB".
        if (IsDigitalMode(m) || DigiProtocol.IsMarker(spotMode)) return "PKTUSB";
        if (m is "SSB" or "PHONE" or "FONIA" or "VOICE") return PhoneSideband(frequencyKhz);
        string fromDial = ModeFromFrequency(frequencyKhz);
        if (fromDial.Length > 0 && IsDigitalMode(fromDial)) return "PKTUSB";
        if (fromDial == "CW") return "CW";
        // With no usable mode and no dial match, the band's conventional phone sideband is used.
        return PhoneSideband(frequencyKhz);
    }

    public static bool IsDigitalMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return false;
        if (DigiProtocol.IsMarker(mode)) return true;
        return DigiProtocol.DisplayName(mode) switch
        {
            "FT8" or "JS8" or "FT4" or "JT4" or "JT9" or "T10" or "Q65" or
            "PSK" or "PKT" or "JT65" or "FST4" or "WSPR" or "RTTY" or "VARA" or
            "DATA" or "DIGI" or "JT9+JT65" or "FT8 + JT65" or "FT8 (SWL)" or "ISCAT" or
            "FST4W" or "PSK31" or "PSK63" or "ARDOP" or "MSK144" or "WSPR-2" or "OLIVIA" or
            "PACKET" or "PKTUSB" or "DIGITAL" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Gridmap proximity match needs a narrow mode, not DIGI on every band:
    /// 2 m → FM, otherwise phone → USB/LSB. Digital spots keep their mode.
    /// </summary>
    public static string PhoneAcrossHfVhf(string band, string? mode)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        // Non-voice modes keep the caller's original casing. Only voice modes are rewritten below.
        if (IsDigitalMode(m) || m is "CW" or "CW-R" or "CWR" or "AM" or "RTTY" or "RTTYR")
            return (mode ?? "").Trim();

        if (band.Equals("2m", StringComparison.OrdinalIgnoreCase))
            return m is "USB" or "LSB" ? m : "FM";

        // FM stays FM only on 10 m and 6 m. On other bands it becomes that band's phone sideband.
        if (m == "FM" && !band.Equals("10m", StringComparison.OrdinalIgnoreCase)
                      && !band.Equals("6m", StringComparison.OrdinalIgnoreCase))
            return PhoneSideband(PhoneCenterKhz(band));  // FM simplex is not an HF gridmap target

        if (m is "SSB" or "PHONE" or "FONIA" or "VOICE" or "")
            return PhoneSideband(PhoneCenterKhz(band));

        return (mode ?? "").Trim();
    }

    /// <summary>
    /// Below 10 MHz the result is LSB, except the 60 m range 5250–5450 kHz, which is USB. Example:
    /// 7200 gives LSB and 14200 gives USB.
    /// </summary>
    public static string PhoneSideband(double frequencyKhz) =>
        frequencyKhz >= 5250 && frequencyKhz < 5450 ? "USB" : (frequencyKhz < 10000 ? "LSB" : "USB");

    // MARK: ITU Region & 40 m phone restrictions

    /// <summary>
    /// ITU Region from the operator's continent code:
    /// EU/AF → 1, NA/SA → 2, OC → 3, AS → 3 except the listed Asian
    /// entities that belong to Region 1; anything else → 2.</summary>
    public static int ItuRegionOf(string? continent, string? entityKey)
    {
        string c = (continent ?? "").Trim().ToUpperInvariant();
        if (c is "EU" or "AF") return 1;
        if (c is "NA" or "SA") return 2;
        if (c == "OC") return 3;
        // Continents other than EU, AF, NA, SA, OC and AS, including empty, default to Region 2.
        if (c != "AS") return 2;
        string e = (entityKey ?? "").Trim().ToUpperInvariant();
        return Region1AsianKeys.Contains(e) ? 1 : 3;
    }

    static readonly HashSet<string> Region1AsianKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "TA",    // Turkey
        "5B",    // Cyprus
        "4X", "OD", "YK", "JY", "YI", "4L",
        "EK",    // Armenia
        "4J", "UA9",
        "UN", "EX", "EY", "EZ", "UK",
        "JT",    // Mongolia
    };

    public static bool Is40mPhoneRestricted(double frequencyKhz, int ituRegion)
    {
        // The 40 m upper edge is 7300 kHz in Region 2 and 7200 kHz elsewhere. Outside 7000 to that
        // edge, nothing is flagged.
        if (frequencyKhz < 7000 || frequencyKhz >= (ituRegion == 2 ? 7300 : 7200)) return false;
        return !IaruBandPlans.AllowsPhone40m(frequencyKhz, ituRegion);
    }

    // MARK: Mode matching

    public static bool ModesMatch(string? have, string? want)
    {
        want = (want ?? "").Trim().ToUpperInvariant();
        // An empty want or "ALL" matches any mode, including an empty have.
        if (want.Length == 0 || want == "ALL") return true;
        have = (have ?? "").Trim().ToUpperInvariant();
        if (want is "VOICE" or "PHONE")
            return have is "VOICE" or "PHONE" or "FONIA" or "SSB" or "USB" or "LSB" or "AM" or "FM";
        // If either side is SSB, both must be in the SSB family. This way "SSB" matches "USB" but
        // not "AM".
        if (want is "SSB" || have == "SSB") return IsSsbFamily(want) && IsSsbFamily(have);
        if (want is "DIGI" or "DIGITAL" or "DATA") return IsDigitalMode(have);
        if (want == "FT8") return have == "FT8";
        return have == want;
    }

    static bool IsSsbFamily(string m) => m is "SSB" or "USB" or "LSB" or "PHONE" or "VOICE" or "FONIA";

    static bool IsHfPhoneBand(double frequencyKhz)
    {
        string band = BandName(frequencyKhz);
        return band is "160m" or "80m" or "60m" or "40m" or "20m" or "17m" or "15m" or "12m" or "10m";
    }

    static bool IsKnownSpotMode(string m) => m is "FT8" or "FT4" or "JS8" or "JT9" or "Q65"
        or "PSK" or "SSB" or "USB" or "LSB" or "JT65" or "WSPR" or "RTTY"
        or "MSK144" or "OLIVIA" or "PSK31" or "PSK63" or "CW" or "FM" or "AM";

    static string CanonicalSpotMode(string m) => m is "USB" or "LSB" ? "SSB" : m;

    static string ModeFromFrequency(double khz)
    {
        // The dial tolerance is ±0.45 kHz. FT8 dials are checked before FT4, and both before the
        // wider windows, so order decides overlaps.
        foreach (double dial in Ft8Dials)
            if (Math.Abs(khz - dial) <= 0.45) return "FT8";
        foreach (double dial in Ft4Dials)
            if (Math.Abs(khz - dial) <= 0.45) return "FT4";
        // Both window bounds are inclusive, and the first matching entry wins.
        foreach (var (lo, hi, mode) in DigitalWindows)
            if (khz >= lo && khz <= hi) return mode;
        return "";
    }

    static readonly double[] Ft8Dials =
    {
        136.0, 474.2, 1840.0, 3573.0, 3576.0, 5357.0, 7074.0, 10136.0,
        14074.0, 18100.0, 21074.0, 24915.0, 28074.0, 50313.0, 50323.0,
        70154.0, 144174.0, 222174.0, 432174.0, 902200.0, 1296174.0, 2304174.0,
    };

    static readonly double[] Ft4Dials =
    {
        3575.0, 7047.5, 10140.0, 14080.0, 18104.0, 21140.0, 24919.0, 28180.0,
        50318.0, 70160.0, 144170.0, 432170.0,
    };

    /// <summary>
    /// Adjacent FT8 and FT4 windows are split at 0.1 kHz gaps, such as 14078.0 and 14078.1, so a
    /// value is not claimed by both.
    /// </summary>
    static readonly (double Lo, double Hi, string Mode)[] DigitalWindows =
    {
        (1838.0, 1845.0, "FT8"),
        (3570.0, 3574.4, "FT8"), (3574.5, 3578.0, "FT4"),
        (5355.0, 5360.0, "FT8"),
        (7046.0, 7050.0, "FT4"), (7070.0, 7082.0, "FT8"),
        (10130.0, 10138.0, "FT8"), (10138.1, 10142.0, "FT4"),
        (14070.0, 14078.0, "FT8"), (14078.1, 14082.0, "FT4"),
        (18095.0, 18103.0, "FT8"), (18103.1, 18108.0, "FT4"),
        (21070.0, 21082.0, "FT8"), (21138.0, 21142.0, "FT4"),
        (24912.0, 24918.0, "FT8"), (24918.1, 24922.0, "FT4"),
        (28070.0, 28082.0, "FT8"), (28178.0, 28182.0, "FT4"),
        (50310.0, 50316.0, "FT8"),
        (50316.1, 50320.0, "FT4"),
        (50320.1, 50326.0, "FT8"),
        (70152.0, 70156.0, "FT8"),
        (144172.0, 144176.0, "FT8"),
        (222172.0, 222176.0, "FT8"),
        (432172.0, 432176.0, "FT8"),
        (1296172.0, 1296176.0, "FT8"),
    };

    /// <summary>
    /// PSK31 and PSK63 are listed before PSK so alternation matches the longer token first. The
    /// word boundaries keep "CW" from matching inside callsigns.
    /// </summary>
    [GeneratedRegex(@"\b(FT8|FT4|JS8|JT65|JT9|MSK144|Q65|WSPR|RTTY|PSK31|PSK63|PSK|OLIVIA|SSB|USB|LSB|CW|FM|AM)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ModeTokenRegex();

    // MARK: Propagation / skywave geometry

    public static bool IsHfOr6m(double frequencyKhz) => frequencyKhz >= 1800 && frequencyKhz < 54_000;
    /// <summary>HF ionospheric range, 1.8–50 MHz, in kHz.</summary>
    public static bool IsHfIonosphereKhz(double frequencyKhz) => frequencyKhz >= 1800 && frequencyKhz < 50_000;
    public static bool IsHfIonosphereMhz(double frequencyMhz) => frequencyMhz > 1.7 && frequencyMhz < 50;
    /// <summary>
    /// Paths under 500 km count as 0 hops. Beyond that, each 3500 km adds a hop. Example: 7200 km
    /// gives ceil(2.06) = 3.
    /// </summary>
    public static int HopsForDistanceKm(double km) => km < 500 ? 0 : Math.Max(1, (int)Math.Ceiling(km / 3500.0));

    /// <summary>Nominal E-layer reach from a station to the reflection point it sees on the horizon.</summary>
    public static double EsMaxHopKm(double layerHeightKm = EsLayerHeightKm)
    {
        // This is the horizon angle acos(R/(R+h)) times R. Example: with h = 105 km it gives about
        // 1150 km.
        double clip = Math.Clamp(EarthRadiusKm / (EarthRadiusKm + layerHeightKm), -1, 1);
        return EarthRadiusKm * Math.Acos(clip);
    }

    /// <summary>Ring polygon rings (WGS84 lon/lat) for a disk of <paramref name="radiusKm"/> centered on LatLon.</summary>
    public static List<double[]> CircleRing(LatLon center, double radiusKm, int points = 36)
    {
        var ring = new List<double[]>(points + 1);
        // The loop runs points+1 iterations, so the last vertex repeats the first at bearing 360
        // and closes the ring. Each vertex is ordered [lon, lat] for GeoJSON.
        for (int i = 0; i <= points; i++)
        {
            double bearing = 360.0 * i / points;
            var p = Destination(center, radiusKm, bearing);
            ring.Add(new[] { p.Lon, p.Lat });
        }
        return ring;
    }

    public static double HaversineKm(LatLon a, LatLon b)
    {
        double dLat = ToRadians(b.Lat - a.Lat), dLon = ToRadians(b.Lon - a.Lon);
        double lat1 = ToRadians(a.Lat), lat2 = ToRadians(b.Lat);
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // The Min(1, …) guards against rounding putting Asin's argument above 1 for near-antipodal
        // points.
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    public static double InitialBearingDeg(LatLon a, LatLon b)
    {
        double lat1 = ToRadians(a.Lat), lat2 = ToRadians(b.Lat), dLon = ToRadians(b.Lon - a.Lon);
        double y = Math.Sin(dLon) * Math.Cos(lat2);
        double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
        // Atan2 returns −180…180 degrees. Adding 360 and taking mod 360 maps it to 0…360.
        return (ToDegrees(Math.Atan2(y, x)) + 360) % 360;
    }

    public static LatLon Destination(LatLon start, double distanceKm, double bearingDeg)
    {
        double angDist = distanceKm / EarthRadiusKm;
        double brng = ToRadians(bearingDeg);
        double lat1 = ToRadians(start.Lat), lon1 = ToRadians(start.Lon);
        double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(angDist) + Math.Cos(lat1) * Math.Sin(angDist) * Math.Cos(brng));
        double lon2 = lon1 + Math.Atan2(Math.Sin(brng) * Math.Sin(angDist) * Math.Cos(lat1),
                                        Math.Cos(angDist) - Math.Sin(lat1) * Math.Sin(lat2));
        return new LatLon(ToDegrees(lat2), NormalizeLongitude(ToDegrees(lon2)));
    }

    /// <summary>Geographic midpoint along the great circle between two points.</summary>
    public static LatLon Midpoint(LatLon a, LatLon b) => InterpolateGreatCircle(a, b, 0.5);

    /// <summary>
    /// Great-circle (geodesic) point at fraction <paramref name="t"/> along the
    /// shortest path between <paramref name="a"/> and <paramref name="b"/> on the
    /// sphere. At t=0 → a, t=1 → b, t=.5 → midpoint.
    /// </summary>
    public static LatLon InterpolateGreatCircle(LatLon a, LatLon b, double t)
    {
        double lat1 = ToRadians(a.Lat), lon1 = ToRadians(a.Lon);
        double lat2 = ToRadians(b.Lat), lon2 = ToRadians(b.Lon);
        double angular = HaversineKm(a, b) / EarthRadiusKm;
        // Coincident points would make Sin(angular) zero and divide by it, so a is returned
        // directly.
        if (angular < 1e-9) return a;

        // These are spherical linear interpolation (slerp) weights on unit vectors. For exactly
        // antipodal points Sin(angular) is near zero and the path is undefined.
        double A = Math.Sin((1 - t) * angular) / Math.Sin(angular);
        double B = Math.Sin(t * angular) / Math.Sin(angular);

        double x = A * Math.Cos(lat1) * Math.Cos(lon1) + B * Math.Cos(lat2) * Math.Cos(lon2);
        double y = A * Math.Cos(lat1) * Math.Sin(lon1) + B * Math.Cos(lat2) * Math.Sin(lon2);
        double z = A * Math.Sin(lat1) + B * Math.Sin(lat2);

        double lat = Math.Atan2(z, Math.Sqrt(x * x + y * y));
        double lon = Math.Atan2(y, x);
        return new LatLon(ToDegrees(lat), NormalizeLongitude(ToDegrees(lon)));
    }

    /// <summary>Sample points along the great-circle arc (inclusive), for polyline drawing.</summary>
    public static List<LatLon> GreatCircleArc(LatLon a, LatLon b, int steps = 64)
    {
        // At least 8 segments are used, so very short step counts still draw a curved arc.
        steps = Math.Max(8, steps);
        var pts = new List<LatLon>(steps + 1);
        for (int i = 0; i <= steps; i++)
            pts.Add(InterpolateGreatCircle(a, b, (double)i / steps));
        return pts;
    }

    // MARK: Long-path propagation
    // The long path leaves on the reciprocal (+180°) bearing and travels
    // the circumference minus the short-path distance.

    public static double EarthCircumferenceKm() => 2 * Math.PI * EarthRadiusKm;

    /// <summary>Great-circle distance going the LONG way around the earth (via the antipode region).</summary>
    public static double LongPathKm(LatLon a, LatLon b) => Math.Max(1, EarthCircumferenceKm() - HaversineKm(a, b));

    /// <summary>
    /// Great-circle polyline along the LONG path: starts at <paramref name="a"/> on the
    /// REVERSED initial bearing (a → b+180°) and runs for (circumference − distance),
    /// arriving at <paramref name="b"/> having gone round the back of the earth.
    /// </summary>
    public static List<LatLon> GreatCircleArcLong(LatLon a, LatLon b, int steps = 64)
    {
        double brng = (InitialBearingDeg(a, b) + 180) % 360;
        // Despite the name, this is a distance in km, which Destination converts to an angle
        // itself.
        double angDist = LongPathKm(a, b);
        steps = Math.Max(12, steps);
        var pts = new List<LatLon>(steps + 1);
        for (int i = 0; i <= steps; i++)
            pts.Add(Destination(a, angDist * i / steps, brng));
        return pts;
    }

    // MARK: Day / night terminator

    /// <summary>Sub-solar latitude/longitude (where the sun is overhead) at a UTC instant.</summary>
    public static LatLon SubsolarPoint(DateTimeOffset utc)
    {
        var d = utc.ToUniversalTime();
        int n = d.DayOfYear;
        double hourUtc = d.TimeOfDay.TotalHours;

        // Solar declination (NOAA approximation)
        double gamma = ToRadians(360.0 / 365.25 * (n - 1));
        // Declination uses a day-of-year Fourier series. Hour of day is ignored, so it changes
        // only once per day.
        double declDeg = 0.396372
            - 22.91327 * Math.Cos(gamma) + 4.02543 * Math.Sin(gamma)
            - 0.387205 * Math.Cos(2 * gamma) + 0.051967 * Math.Sin(2 * gamma)
            - 0.154527 * Math.Cos(3 * gamma) + 0.084798 * Math.Sin(3 * gamma);   // degrees

        // Equation of time (minutes)
        double b = ToRadians(360.0 / 365.0 * (n - 81));
        double eot = 9.87 * Math.Sin(2 * b) - 7.53 * Math.Cos(b) - 1.5 * Math.Sin(b);

        // Solar longitude where local solar time is 12:00
        double lon = NormalizeLongitude(15.0 * (12.0 - (hourUtc + eot / 60.0)));
        return new LatLon(declDeg, lon);
    }

    /// <summary>Solar zenith angle (degrees) at a geographic point for a UTC instant. &lt;90° = daylight there.</summary>
    public static double SolarZenithDeg(LatLon p, DateTimeOffset utc)
    {
        var sun = SubsolarPoint(utc);
        double lat = ToRadians(p.Lat), decl = ToRadians(sun.Lat);
        double dLon = ToRadians(p.Lon - sun.Lon);
        double cosZ = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(dLon);
        // Clamping keeps rounding from pushing cosZ past ±1, which would make Acos return NaN.
        return ToDegrees(Math.Acos(Math.Clamp(cosZ, -1, 1)));
    }

    /// <summary>True when the sun is above the horizon at this point/instant.</summary>
    public static bool IsDaylight(LatLon p, DateTimeOffset utc) => SolarZenithDeg(p, utc) < 90.0;

    /// <summary>True when solar elevation is near the terminator (twilight band ±<paramref name="marginDeg"/>), typically 14°.</summary>
    public static bool NearGrayline(LatLon p, DateTimeOffset utc, double marginDeg = 14.0)
        => Math.Abs(SolarZenithDeg(p, utc) - 90.0) <= marginDeg;

    /// <summary>
    /// True when the circuit touches high latitudes (either end beyond 55° or
    /// the midpoint beyond 60°).
    /// </summary>
    public static bool PathNearPolar(LatLon a, LatLon b)
    {
        // Either endpoint above 55° is enough on its own. The midpoint is computed only when both
        // ends are lower.
        if (Math.Abs(a.Lat) > 55 || Math.Abs(b.Lat) > 55) return true;
        LatLon mid = Midpoint(a, b);
        return Math.Abs(mid.Lat) > 60;
    }

    public static string FormatKhz(double khz) => khz.ToString("0.0", CultureInfo.InvariantCulture);
}
