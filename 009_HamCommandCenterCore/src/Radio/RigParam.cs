namespace HamCommandCenter.Core.Radio;

/// <summary>One readable or writable rig parameter value, as a bit: a changed-parameters event carries
/// the OR of the bits that changed.</summary>
[Flags]
public enum RigParam
{
    None = 0,
    Freq = 1 << 1,
    FreqA = 1 << 2,
    FreqB = 1 << 3,
    RitOffset = 1 << 4,
    VfoAA = 1 << 5,
    VfoAB = 1 << 6,
    VfoBA = 1 << 7,
    VfoBB = 1 << 8,
    VfoA = 1 << 9,
    VfoB = 1 << 10,
    MemOn = 1 << 11,
    SplitOn = 1 << 12,
    SplitOff = 1 << 13,
    RitOn = 1 << 14,
    RitOff = 1 << 15,
    XitOn = 1 << 16,
    XitOff = 1 << 17,
    Rx = 1 << 18,
    Tx = 1 << 19,
    CW_U = 1 << 20,
    CW_L = 1 << 21,
    SSB_U = 1 << 22,
    SSB_L = 1 << 23,
    DIG_U = 1 << 24,
    DIG_L = 1 << 25,
    AM = 1 << 26,
    FM = 1 << 27,
}

/// <summary>The groups a rig parameter belongs to, and the status texts.</summary>
public static class RigParamSets
{
    public static readonly IReadOnlySet<RigParam> Vfo = new HashSet<RigParam>
        { RigParam.VfoAA, RigParam.VfoAB, RigParam.VfoBA, RigParam.VfoBB, RigParam.VfoA, RigParam.VfoB, RigParam.MemOn };
    public static readonly IReadOnlySet<RigParam> Split = new HashSet<RigParam> { RigParam.SplitOn, RigParam.SplitOff };
    public static readonly IReadOnlySet<RigParam> Rit = new HashSet<RigParam> { RigParam.RitOn, RigParam.RitOff };
    public static readonly IReadOnlySet<RigParam> Xit = new HashSet<RigParam> { RigParam.XitOn, RigParam.XitOff };
    public static readonly IReadOnlySet<RigParam> Tx = new HashSet<RigParam> { RigParam.Rx, RigParam.Tx };
    public static readonly IReadOnlySet<RigParam> Mode = new HashSet<RigParam>
        { RigParam.CW_U, RigParam.CW_L, RigParam.SSB_U, RigParam.SSB_L, RigParam.DIG_U, RigParam.DIG_L, RigParam.AM, RigParam.FM };

    public static int ToBits(params RigParam[] parameters)
    {
        var bits = 0;
        foreach (var p in parameters) bits |= (int)p;
        return bits;
    }

    /// <summary>The operator's text for a rig status, in the current language.</summary>
    public static string StatusTextI18n(RigStatus status) => I18n.T("rig.status." + status.ToString());
}

/// <summary>Rig parameters in Hamlib's words (rigctl's V and M commands).</summary>
public static class HamlibModes
{
    /// <summary>What a running rigctld session reads: dial, VFOs, RIT, split, RIT/XIT, PTT and mode.</summary>
    public static readonly int StandardParams =
        RigParamSets.ToBits(RigParam.Freq, RigParam.FreqA, RigParam.FreqB, RigParam.RitOffset)
        | RigParamSets.ToBits([.. RigParamSets.Vfo]) | RigParamSets.ToBits([.. RigParamSets.Split])
        | RigParamSets.ToBits([.. RigParamSets.Rit]) | RigParamSets.ToBits([.. RigParamSets.Xit])
        | RigParamSets.ToBits([.. RigParamSets.Tx]) | RigParamSets.ToBits([.. RigParamSets.Mode]);

    private static readonly (RigParam Param, string Name)[] ModeNames =
    [
        (RigParam.SSB_U, "USB"), (RigParam.SSB_L, "LSB"), (RigParam.CW_U, "CW"), (RigParam.CW_L, "CWR"),
        (RigParam.DIG_U, "PKTUSB"), (RigParam.DIG_L, "PKTLSB"), (RigParam.AM, "AM"), (RigParam.FM, "FM"),
    ];

    /// <summary>The VFO to select: the receive VFO of a pair, or memory.</summary>
    public static string ToHamlibVfo(RigParam vfo) => vfo switch
    {
        RigParam.VfoB or RigParam.VfoBA or RigParam.VfoBB => "VFOB",
        RigParam.MemOn => "MEM",
        _ => "VFOA",
    };

    public static string ToHamlib(RigParam mode) =>
        ModeNames.FirstOrDefault(m => m.Param == mode).Name ?? "USB";

    /// <summary>A Hamlib mode name as a rig parameter; RTTY rides the data modes, and an unknown name gives None.</summary>
    public static RigParam FromHamlib(string? name)
    {
        var n = (name ?? "").Trim().ToUpperInvariant();
        return n switch
        {
            "RTTY" or "PKTLSB" => RigParam.DIG_L,
            "RTTYR" or "PKTUSB" or "PKTFM" => RigParam.DIG_U,
            "WFM" => RigParam.FM,
            "AMS" or "SAM" => RigParam.AM,
            _ => ModeNames.FirstOrDefault(m => m.Name == n).Param,
        };
    }
}
