using System.Globalization;
using HamCommandCenter.Core;

namespace HamCommandCenter.Core.Radio;

/// <summary>Per-radio facts taken from the operator's manuals, where the loaded rig's own
/// Hamlib backend is generic or wrong.</summary>
public static class RadioManuals
{
    /// <summary>
    /// Keys are Hamlib model numbers; a model absent here has no known factory baud.
    /// </summary>
    static readonly Dictionary<int, int> FactoryBaud = new()
    {
        [1049] = 38400,
        [1040] = 4800,
        [1044] = 4800,
        [1035] = 4800,
        [1036] = 4800,
        [1020] = 4800,
        [1041] = 4800,
        [1022] = 4800,
        [2014] = 9600,
        [3019] = 1200
    };

    /// <summary>The rig's factory baud, where the manual posts one. Null otherwise.</summary>
    public static int? FactoryBaudFor(int modelId) =>
        FactoryBaud.TryGetValue(modelId, out var b) ? b : null;

    static readonly HashSet<int> NoCatPttIds = new() { 3019, 3026 };
    public static bool NoCatPtt(int modelId) => NoCatPttIds.Contains(modelId);

    static readonly HashSet<int> NoCatRitIds = new() { 3019, 3023, 3026, 3057, 3044 };

    public static bool NoCatRit(int modelId) => NoCatRitIds.Contains(modelId);

    /// <summary>Clear plus offset on one line: the clear precedes the value. Null for a
    /// rig with no such command.</summary>
    public static string? RitCat(int modelId, int hz)
    {
        var on = modelId == 1035 ? "RT1;" : modelId == 1036 ? "CF010;" : null;
        var off = modelId == 1036 ? "CF000;" : "RT0;";
        if (on == null) return null;
        // The RU and RD commands take four digits, so the offset is limited to plus or minus 9999
        // Hz.
        hz = Math.Clamp(hz, -9999, 9999);
        // RC clears first, so the new offset replaces the old rather than adding; zero just clears
        // and switches the offset off.
        return "RC;" + (hz == 0 ? off
            : (hz > 0 ? "RU" : "RD") + Math.Abs(hz).ToString("D4", CultureInfo.InvariantCulture) + ";" + on);
    }
    static readonly HashSet<int> NoCatSplitIds = new() { 3019 };

    public static bool NoCatSplit(int modelId) => NoCatSplitIds.Contains(modelId);
    public static bool CivSplit(int modelId) => modelId == 3023;

    /// <summary>Single line setting the VFO B freq and turning split on, or split off for
    /// no TX frequency. Null for rigs without this frame.</summary>
    public static string? SplitCat(int modelId, long txHz)
    {
        if (modelId != 1036) return null;
        if (txHz <= 0) return "ST0;";
        // The TX frequency is clamped to 30 kHz..56 MHz and padded to nine digits, e.g. 7_074_000
        // becomes 007074000.
        return "AB;FB" + Math.Clamp(txHz, 30_000L, 56_000_000L)
            .ToString("000000000", CultureInfo.InvariantCulture) + ";ST1;";
    }

    /// <summary>Full-scale output power, where the manual posts one.</summary>
    public static double? FullScaleWatts(int modelId) =>
        modelId == 1044 ? 200 : null;

    /// <summary>The wide CW receive width, where known.</summary>
    public static int? CwWideRxHz(int modelId) => modelId == 1049 ? 4000 : null;

    /// <summary>Trim what the loaded Hamlib backend claims but the operator's manual does
    /// not back - a set the radio ignored is neither applied nor verifiable.</summary>
    public static HamlibCapabilities Fit(int modelId, HamlibCapabilities caps)
    {
        static HashSet<string> Without(IEnumerable<string> set, string[] drop)
        {
            var s = new HashSet<string>(set, StringComparer.OrdinalIgnoreCase);
            foreach (var t in drop) s.Remove(t);
            return s;
        }

        // Models with no manual entry keep the backend's capabilities unchanged.
        if (!NotInManual.TryGetValue(modelId, out var n)) return caps;
        // Level names compare case-insensitively, so a drop list in any case still removes the
        // matching range.
        var ranges = new Dictionary<string, HamlibLevelRange>(caps.LevelRanges, StringComparer.OrdinalIgnoreCase);
        foreach (var t in n) ranges.Remove(t);
        return caps with
        {
            Swr = caps.Swr && !n.Contains("SWR"),
            Alc = caps.Alc && !n.Contains("ALC"),
            PowerWatts = caps.PowerWatts && !n.Contains("RFPOWER_METER_WATTS"),
            PowerMeter = caps.PowerMeter && !n.Contains("RFPOWER_METER"),
            GetLevels = Without(caps.GetLevels, n),
            SetLevels = Without(caps.SetLevels, n),
            LevelRanges = ranges
        };
    }

    static readonly Dictionary<int, string[]> NotInManual = new() { [3023] = ["SWR", "ALC", "RFPOWER_METER", "RFPOWER_METER_WATTS", "COMP", "BKINDL"] };
}
