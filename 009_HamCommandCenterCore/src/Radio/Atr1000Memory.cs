/*
 * Chooses which stored tuner memory slot to recall for a frequency, and converts a wattage into an
 * RF slider value.
 */
using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core.Radio;

/// <summary>Slot pick + setup helpers.</summary>
public static class Atr1000Memory
{
    /// <summary>Watts during ATR /SWEEP before Start.</summary>
    public const int TuneWatts = 8;

    public const double GoodSwr = 1.8;

    /// <summary>
    /// Picks the slot closest to hz within the same Geo band, skipping slots with no id, no
    /// frequency or a different band. On equal distance the earlier slot wins. For hz 14074000 with
    /// slots at 14.000 and 14.200 MHz, the deltas are 74000 and 126000, so the first wins if both
    /// share the band.
    /// </summary>
    public static AtrMemory? NearestInBand(IEnumerable<AtrMemory> slots, ulong hz)
    {
        if (!Geo.IsAmateurHz(hz)) return null;
        var band = Geo.BandName(hz / 1000.0);
        if (band.Length == 0 || band == "—") return null;
        AtrMemory? best = null;
        var bestDelta = ulong.MaxValue;
        foreach (var s in slots)
        {
            if (s.Id <= 0 || s.FreqMhz <= 0) continue;
            var f = (ulong)Math.Round(s.FreqMhz * 1_000_000);
            if (!Geo.IsAmateurHz(f)) continue;
            if (!string.Equals(Geo.BandName(f / 1000.0), band, StringComparison.Ordinal)) continue;
            var delta = hz > f ? hz - f : f - hz;
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = s;
            }
        }
        return best;
    }

    /// <summary>ATR RF slider value from watts (SWEEP uses <c>TuneWatts</c>).</summary>
    public static double RfPowerForWatts(double watts, double radioMaxWatts, double rfMin, double rfMax)
    {
        if (radioMaxWatts < 1) radioMaxWatts = 100;
        // An empty or inverted range falls back to 0.05–1.0, which also keeps Math.Clamp from
        // throwing when min exceeds max. For example, 8 W on a 100 W radio gives 0.08.
        if (rfMax <= rfMin) return Math.Clamp(watts / radioMaxWatts, 0.05, 1.0);
        return Math.Clamp(watts / radioMaxWatts, rfMin, rfMax);
    }
}
