/*
 * Holds one fixed band plan per region and answers lookups by frequency in kHz against the plan
 * picked for a region number. The three plans are built once, when the class is first used, from
 * row tables in which each row is a low and high edge in kHz, a numeric field, a set of mode tags
 * and a note. ForRegion is the single entry point the other public methods go through, so they all
 * share its fallback for unknown region numbers. SegmentAt and FortyMeterSegment return null
 * rather than throwing when nothing matches, and AllowsPhone40m turns that null into false.
 */
using System;
using System.Linq;

namespace HamCommandCenter.Core;

/// <summary>
/// Static and stateless apart from the three plan fields, which are never reassigned, so every
/// caller sees the same plans.
/// </summary>
public static class IaruBandPlans
{
    /// <summary>
    /// These are compile-time constants, so they already hold their values when the static plan
    /// fields below pass them to the plan constructor.
    /// </summary>
    public const string Region1Source = "https://www.iaru-r1.org/wp-content/uploads/2021/06/hf_r1_bandplan.pdf";
    public const string Region2Source = "https://iaru-r2.org/wp-content/uploads/2020/02/IARU-Region-2-Band-plan.pdf";
    public const string Region3Source = "https://www.iaru-r3.org/wp-content/uploads/2025/01/R3-004-Band-Plans-IARU-Region-3.pdf";
    /// <summary>
    /// Static readonly fields start up in the order they appear, so each Build method runs exactly
    /// once, during type initialization.
    /// </summary>
    private static readonly IaruRegionalPlan R1 = new(1, Region1Source, BuildR1());
    private static readonly IaruRegionalPlan R2 = new(2, Region2Source, BuildR2());
    private static readonly IaruRegionalPlan R3 = new(3, Region3Source, BuildR3());
    /// <summary>
    /// Only 1 and 3 are matched exactly; every other value falls through to Region 2. For example,
    /// 1 gives R1, 3 gives R3, and 2, 0, -5 or 7 all give R2, so a bad region number never throws.
    /// </summary>
    public static IaruRegionalPlan ForRegion(int region) => (region == 1) ? R1 : (region == 3 ? R3 : R2);
    /// <summary>Legacy/problem 40 m phone policy: no phone from 7.000–7.040 MHz. Region 3 is the explicit exception.</summary>
    public static bool AllowsPhone40m(double khz, int region) => FortyMeterSegment(khz, region)?.Allows("PHONE") ?? false;

    /// <summary>
    /// Searches only the plan's FortyMeters collection and returns the first entry whose Contains
    /// accepts the frequency. Adjacent rows share an edge, such as 7040 ending one row and starting
    /// the next, so at a boundary the result depends on Contains and on the order of entries.
    /// </summary>
    public static IaruBandSegment? FortyMeterSegment(double khz, int region) => ForRegion(region).FortyMeters.FirstOrDefault(segment => segment.Contains(khz));
    /// <summary>
    /// Same first-match search as above, over the plan's whole Segments collection. The tables
    /// below leave gaps between bands, such as 2000 to 3500 kHz, so a frequency there, for example
    /// 2500, finds no row and gives null.
    /// </summary>
    public static IaruBandSegment? SegmentAt(double khz, int region) => ForRegion(region).Segments.FirstOrDefault(segment => segment.Contains(khz));

    /// <summary>
    /// Builds a read-only view of a plan for output, using the same region fallback as ForRegion.
    /// </summary>
    public static object Snapshot(int region)
    {
        var plan = ForRegion(region);
        // The lowercase anonymous property names become the keys if the result is serialized. Each
        // segment is cut down to four members, so anything else a segment carries is left out.
        // ToArray builds the list once, at call time.
        return new { region = plan.Region, source = plan.Source, segments = plan.Segments.Select(s => new { s.LowKhz, s.HighKhz, s.Kind, s.Note }).ToArray() };
    }

    /// <summary>
    /// Rows run in rising frequency order within each band, and each row's low edge equals the
    /// previous row's high edge. Below 7040 kHz this table tags the rows only CW, unlike the Region
    /// 3 rows at 7030–7040.
    /// </summary>
    private static IaruBandSegment[] BuildR1() => new[]
    { new IaruBandSegment(1810, 1838, 200, new[] { "CW" }, "CW"), new IaruBandSegment(1838, 1840, 500, new[] { "CW", "DATA" }, "narrow band"),
      new IaruBandSegment(1840, 1843, 2700, new[] { "ALL" }, "all modes / ACDS"), new IaruBandSegment(1843, 2000, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(3500, 3570, 200, new[] { "CW" }, "CW"), new IaruBandSegment(3570, 3580, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(3580, 3590, 500, new[] { "CW", "DATA" }, "narrow band / ACDS"), new IaruBandSegment(3590, 3600, 2700, new[] { "ALL" }, "all modes / ACDS"), new IaruBandSegment(3600, 3800, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(5351.5, 5366.5, 2700, new[] { "ALL" }, "WARC 60 m"),
      new IaruBandSegment(7000, 7040, 200, new[] { "CW" }, "CW"), new IaruBandSegment(7040, 7047, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(7047, 7050, 500, new[] { "CW", "DATA" }, "narrow band / ACDS"), new IaruBandSegment(7050, 7053, 2700, new[] { "ALL" }, "all modes / ACDS"), new IaruBandSegment(7053, 7060, 2700, new[] { "ALL" }, "all modes / digimodes"), new IaruBandSegment(7060, 7200, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(10100, 10130, 200, new[] { "CW" }, "CW"), new IaruBandSegment(10130, 10150, 500, new[] { "CW", "DATA" }, "narrow band"),
      new IaruBandSegment(14000, 14070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(14070, 14089, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(14089, 14099, 500, new[] { "CW", "DATA" }, "narrow band / ACDS"), new IaruBandSegment(14099, 14101, 200, new[] { "CW" }, "IBP"), new IaruBandSegment(14101, 14112, 2700, new[] { "ALL" }, "all modes / ACDS"), new IaruBandSegment(14112, 14350, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(18068, 18095, 200, new[] { "CW" }, "CW"), new IaruBandSegment(18095, 18109, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(18109, 18111, 200, new[] { "CW" }, "IBP"), new IaruBandSegment(18111, 18168, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(21000, 21070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(21070, 21110, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(21110, 21150, 2700, new[] { "ALL" }, "all modes"), new IaruBandSegment(21150, 21450, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(24890, 24915, 200, new[] { "CW" }, "CW"), new IaruBandSegment(24915, 24929, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(24929, 24931, 200, new[] { "CW" }, "IBP"), new IaruBandSegment(24931, 24990, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(28000, 28070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(28070, 28190, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(28190, 28225, 200, new[] { "CW" }, "IBP"), new IaruBandSegment(28225, 29700, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(50000, 50100, 500, new[] { "CW" }, "CW / beacons"), new IaruBandSegment(50100, 50500, 2700, new[] { "PHONE", "CW" }, "phone"), new IaruBandSegment(50500, 52000, 2700, new[] { "ALL" }, "all modes")
    };
    /// <summary>
    /// Region 2 reaches higher than Region 1 in some bands, to 4000 on 80 m, 7300 on 40 m and 54000
    /// on 6 m, so frequencies such as 7250 kHz match a row only here. Its 60 m row is one range
    /// from 5330 to 5405.
    /// </summary>
    private static IaruBandSegment[] BuildR2() => new[]
    { new IaruBandSegment(1800, 1843, 200, new[] { "CW" }, "CW"), new IaruBandSegment(1843, 2000, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(3500, 3580, 200, new[] { "CW" }, "CW"), new IaruBandSegment(3580, 3600, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(3600, 4000, 2700, new[] { "ALL" }, "all modes"), new IaruBandSegment(5330, 5405, 2700, new[] { "ALL" }, "60 m channels"),
      new IaruBandSegment(7000, 7025, 200, new[] { "CW" }, "CW intercontinental"), new IaruBandSegment(7025, 7040, 200, new[] { "CW" }, "CW"), new IaruBandSegment(7040, 7047, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(7047, 7050, 500, new[] { "CW", "DATA" }, "narrow band / ACDS"), new IaruBandSegment(7050, 7053, 2700, new[] { "ALL" }, "all modes / ACDS"), new IaruBandSegment(7053, 7060, 2700, new[] { "ALL" }, "all modes"), new IaruBandSegment(7060, 7300, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(10100, 10130, 200, new[] { "CW" }, "CW"), new IaruBandSegment(10130, 10150, 500, new[] { "CW", "DATA" }, "narrow band"),
      new IaruBandSegment(14000, 14070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(14070, 14099, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(14099, 14101, 200, new[] { "CW" }, "IBP"), new IaruBandSegment(14101, 14350, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(18068, 18095, 200, new[] { "CW" }, "CW"), new IaruBandSegment(18095, 18111, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(18111, 18168, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(21000, 21070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(21070, 21150, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(21150, 21450, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(24890, 24915, 200, new[] { "CW" }, "CW"), new IaruBandSegment(24915, 24931, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(24931, 24990, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(28000, 28070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(28070, 28300, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(28300, 29700, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(50000, 50100, 500, new[] { "CW" }, "CW / beacons"), new IaruBandSegment(50100, 50500, 2700, new[] { "PHONE", "CW" }, "phone"), new IaruBandSegment(50500, 54000, 2700, new[] { "ALL" }, "all modes")
    };
    /// <summary>
    /// The 7030–7040 row lists PHONE as a tag outright, and AllowsPhone40m relies on this row for
    /// the Region 3 exception. Several bands here have just two rows, CW and then all modes, so the
    /// narrow-band split of the other regions is missing on those bands.
    /// </summary>
    private static IaruBandSegment[] BuildR3() => new[]
    { new IaruBandSegment(1800, 1838, 200, new[] { "CW" }, "CW"), new IaruBandSegment(1838, 2000, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(3500, 3535, 200, new[] { "CW" }, "CW"), new IaruBandSegment(3535, 3800, 2700, new[] { "ALL" }, "all modes"), new IaruBandSegment(5351.5, 5366.5, 2700, new[] { "ALL" }, "WARC 60 m"),
      new IaruBandSegment(7000, 7030, 200, new[] { "CW" }, "CW"), new IaruBandSegment(7030, 7040, 2700, new[] { "CW", "DATA", "PHONE" }, "CW / narrow band / phone"), new IaruBandSegment(7040, 7060, 2700, new[] { "ALL" }, "all modes / narrow band / phone"), new IaruBandSegment(7060, 7200, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(10100, 10140, 200, new[] { "CW" }, "CW"), new IaruBandSegment(10140, 10150, 500, new[] { "CW", "DATA" }, "narrow band"),
      new IaruBandSegment(14000, 14070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(14070, 14112, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(14112, 14350, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(18068, 18100, 200, new[] { "CW" }, "CW"), new IaruBandSegment(18100, 18168, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(21000, 21070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(21070, 21150, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(21150, 21450, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(24890, 24920, 200, new[] { "CW" }, "CW"), new IaruBandSegment(24920, 24990, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(28000, 28070, 200, new[] { "CW" }, "CW"), new IaruBandSegment(28070, 28300, 500, new[] { "CW", "DATA" }, "narrow band"), new IaruBandSegment(28300, 29700, 2700, new[] { "ALL" }, "all modes"),
      new IaruBandSegment(50000, 50100, 500, new[] { "CW" }, "CW / beacons"), new IaruBandSegment(50100, 50500, 2700, new[] { "PHONE", "CW" }, "phone"), new IaruBandSegment(50500, 54000, 2700, new[] { "ALL" }, "all modes")
    };
}
