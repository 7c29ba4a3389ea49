/*
 * Finds the meteor shower active on a UTC date and the soonest upcoming peak, using a fixed table
 * of yearly peak dates, each with a window of ± days.
 */
using System;

namespace HamCommandCenter.Core;

/// <summary>
/// Major annual meteor showers (approximate peak dates + ZHR).
/// </summary>
public static class MeteorCalendar
{
    /// <summary>Top active shower right now + how far away the next prime one is.</summary>
    public static (Shower? Active, Shower Next, int DaysToNext) Around(DateTimeOffset utc)
    {
        var d = utc.UtcDateTime.Date;
        Shower? active = null;
        var next = Showers[0];
        // Starts above any reachable day count of about 366 at most, so the first shower in the
        // table always becomes the first candidate for next.
        var best = 400;
        foreach (var s in Showers)
        {
            var diff = (PeakDate(s, d.Year) - d).TotalDays;
            // When windows overlap, a later entry in the table overwrites an earlier match.
            if (Math.Abs(diff) <= s.WindowDays) active = s;
            // A peak already past this year is measured to next year's date instead: on 20 August
            // the Perseids give 357 days.
            var until = diff >= 0 ? diff : (PeakDate(s, d.Year + 1) - d).TotalDays;
            if (until < best)
            {
                best = (int)Math.Round(until);
                next = s;
            }
        }
        return (active, next, best);
    }

    private static DateTime PeakDate(Shower s, int year)
        => new(year, s.Month, s.Day, 0, 0, 0, DateTimeKind.Utc);

    public readonly record struct Shower(string Name, int Month, int Day, int Zhr, int WindowDays);

    private static readonly Shower[] Showers =
    [
        new("Quadrantids", 1, 3, 80, 3),
        new("Lyrids", 4, 22, 18, 3),
        new("Eta Aquariids", 5, 6, 50, 4),
        new("Perseids", 8, 12, 100, 5),
        new("Orionids", 10, 21, 20, 3),
        new("Leonids", 11, 17, 15, 3),
        new("Geminids", 12, 14, 120, 4),
        new("Ursids", 12, 22, 10, 2),
    ];
}
