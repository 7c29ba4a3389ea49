using System;
using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core;

/// <summary>A contiguous block of HF where a given set of modes is permitted.</summary>
public sealed record IaruBandSegment(double LowKhz, double HighKhz, int MaxBandwidthHz, string[] Modes, string Note)
{
    /// <summary>
    /// The range is half-open: a frequency equal to HighKhz is not inside this segment. So adjacent
    /// segments that share an edge never both match it, e.g. 7040 belongs to a segment starting at
    /// 7040, not one ending there.
    /// </summary>
    public bool Contains(double khz) => khz >= LowKhz && khz < HighKhz;
    /// <summary>
    /// A segment listing "ALL" permits every mode. Matching ignores case, so "usb" and "USB" are
    /// treated alike.
    /// </summary>
    public bool Allows(string mode) => Modes.Contains("ALL", StringComparer.OrdinalIgnoreCase)
        || Modes.Contains(mode, StringComparer.OrdinalIgnoreCase);

    /// <summary>Which mode-commitment rule this segment imposes.</summary>
    public string Kind => Modes.Contains("ALL", StringComparer.OrdinalIgnoreCase) ? "all"
        : Modes.Contains("PHONE", StringComparer.OrdinalIgnoreCase) ? "phone"
        : Modes.Contains("DATA", StringComparer.OrdinalIgnoreCase) ? "data"
        : "cw";
}

/// <summary>
/// A regional HF band plan made of ordered segments.
/// </summary>
public sealed record IaruRegionalPlan(int Region, string Source, IReadOnlyList<IaruBandSegment> Segments)
{
    /// <summary>The 40 m segments, in order.</summary>
    public IReadOnlyList<IaruBandSegment> FortyMeters =>
        Segments.Where(s => s.LowKhz >= 7_000 && s.LowKhz < 7_300).ToArray();
}
