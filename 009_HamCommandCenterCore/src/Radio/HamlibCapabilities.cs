using System;
using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Capabilities discovered from a live Hamlib rigctld connection. Levels with
/// unknown ranges are gated off rather than assumed.
/// </summary>
public sealed record HamlibCapabilities(
    bool Tuner,
    bool Swr,
    bool Alc,
    bool PowerWatts,
    bool PowerMeter,
    string Source)
{
    /// <summary>
    /// Shared default instances keep unset sets non-null; lookups ignore case, so "SWR" and "swr"
    /// match.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptySet =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same case-insensitive default for ranges; callers treat a missing key as no usable range.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HamlibLevelRange> EmptyRanges =
        new Dictionary<string, HamlibLevelRange>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Meter-complete gate: ALC + SWR + PWR (watts or percent).
    /// </summary>
    public bool Meters => Swr && Alc && (PowerWatts || PowerMeter);

    /// <summary>
    /// Levels the rig reports it can get, probed from <c>get_levels</c>.
    /// </summary>
    public IReadOnlySet<string> GetLevels { get; init; } = EmptySet;

    /// <summary>Levels the rig reports it can set, probed from <c>set_levels</c>.</summary>
    public IReadOnlySet<string> SetLevels { get; init; } = EmptySet;

    /// <summary>Functions the rig reports it can get, probed from <c>get_func</c>.</summary>
    public IReadOnlySet<string> GetFuncs { get; init; } = EmptySet;

    /// <summary>Functions the rig reports it can set, probed from <c>set_func</c>.</summary>
    public IReadOnlySet<string> SetFuncs { get; init; } = EmptySet;

    /// <summary>
    /// Per-level min/max/step ranges, keyed by the exact rigctl level name.
    /// Callers must gate a level off when it has no range rather than assuming one.
    /// </summary>
    public IReadOnlyDictionary<string, HamlibLevelRange> LevelRanges { get; init; } = EmptyRanges;

    /// <summary>Discrete AGC levels the rig reports (<c>agc_levels</c>).</summary>
    public IReadOnlyList<HamlibAgcLevel> AgcLevels { get; init; } = Array.Empty<HamlibAgcLevel>();

    /// <summary>Discrete preamp values (<c>preamp_list</c>, dB).</summary>
    public IReadOnlyList<int> PreampDb { get; init; } = Array.Empty<int>();

    /// <summary>Discrete attenuator values (<c>attenuator_list</c>, dB).</summary>
    public IReadOnlyList<int> AttDb { get; init; } = Array.Empty<int>();

    /// <summary>Transmit-capable frequency ranges (<c>tx_range_list1</c> …).</summary>
    public IReadOnlyList<HamlibFrequencyRange> TxRanges { get; init; } = Array.Empty<HamlibFrequencyRange>();

    /// <summary>True when a level was probed as readable. Unprobed names are false.</summary>
    public bool CanGetLevel(string name) => GetLevels.Contains(name);

    /// <summary>True when a level was probed as settable. Unprobed names are false.</summary>
    public bool CanSetLevel(string name) => SetLevels.Contains(name);

    /// <summary>True when a function was probed as readable. Unprobed names are false.</summary>
    public bool CanGetFunc(string name) => GetFuncs.Contains(name);

    /// <summary>True when a function was probed as settable. Unprobed names are false.</summary>
    public bool CanSetFunc(string name) => SetFuncs.Contains(name);

    /// <summary>True when <paramref name="hz"/> falls inside a probed transmit range.</summary>
    public bool CanTransmitHz(long hz) =>
        TxRanges.Any(r => hz >= r.MinHz && hz <= r.MaxHz);

    /// <summary>True when the rig transmits on both the 20 m and 2 m FT8 frequencies.</summary>
    public bool CoversHfAndTwoMetres =>
        CanTransmitHz(14_074_000) && CanTransmitHz(144_174_000);

    /// <summary>
    /// Returns a copy with the 1.8–54 MHz and 144–148 MHz transmit ranges added
    /// when the probed TxRanges do not already cover the 20 m, 6 m and 2 m FT8
    /// frequencies. Inverted ranges are dropped, and a band already contained in
    /// an existing range is not added again.
    /// </summary>
    public HamlibCapabilities WithIc746Bands()
    {
        var extra = new[]
        {
            new HamlibFrequencyRange(1_800_000, 54_000_000),
            new HamlibFrequencyRange(144_000_000, 148_000_000),
        };

        // All three FT8 frequencies must already be transmittable to skip the merge; a rig
        // covering 20 m and 2 m but not 6 m still gets the bands added.
        if (CanTransmitHz(14_074_000) && CanTransmitHz(50_313_000)
            && CanTransmitHz(144_174_000))
        {
            // Records are immutable, so returning the same instance is equivalent to a copy here.
            return this;
        }

        // Inverted ranges are dropped whether or not a band is added, so the returned copy never
        // has MaxHz below MinHz, while the early return keeps the probed list exactly as it was.
        var ranges = TxRanges.Where(r => r.MaxHz >= r.MinHz).ToList();
        foreach (var range in extra)
        {
            // A band counts as present only when one existing range fully contains it; partial
            // overlap still adds the full band, so 1.8–30 MHz probed plus 1.8–54 MHz added gives
            // two overlapping entries.
            if (!ranges.Any(r => r.MinHz <= range.MinHz && r.MaxHz >= range.MaxHz))
            {
                ranges.Add(range);
            }
        }

        // The with-expression copies every other property unchanged, so probed levels, functions
        // and ranges carry over.
        return this with { TxRanges = ranges };
    }
}
