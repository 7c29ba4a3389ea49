namespace HamCommandCenter.Core.Radio;

/// <summary>
/// A meter face with two concentric arcs.
///
/// The upper arc (r = 802.47, centre 669.18, 967.17) rides on the lower one (r = 1282.47,
/// centre 644.42, 1629.28). SWR, power output and ALC are read against the lower scale's
/// angles; the RX needle is dBFS on its own set of marks.
/// </summary>
public static class YaesuMeter
{
    public const double LowerCx = 644.42, LowerCy = 1629.28, LowerR = 1282.47;
    public const double UpperCx = 669.18, UpperCy = 967.17, UpperR = 802.47;

    // Axis values in each scale's own units.
    private static readonly (double Value, double Angle)[] Lower =
    {
        (0, -19.33), (10, -10.53), (25, -1.9), (50, 7.15), (75, 15.08), (100, 21.0)
    };

    // SWR marks are not linear.
    private static readonly (double Value, double Angle)[] SwrMarks =
    {
        (1, -19.33), (1.5, -10.53), (2, -1.9), (3, 7.15), (5, 15.08), (10, 21.0)
    };

    // ALC is 0..1, read as 0..100% against the lower scale's angles.
    private static readonly (double Value, double Angle)[] AlcMarks =
    {
        (0, -19.33), (20, -10.53), (40, -1.9), (60, 7.15), (80, 15.08), (100, 21.0)
    };

    // RX needle in dBFS
    private static readonly (double Value, double Angle)[] RxMarks =
    {
        (-40, -26.67), (-30, -13.56), (-20, -1.66), (-10, 9.53), (-6, 20.48), (0, 30.54)
    };

    public static double SwrDegrees(double swr) => Along(swr, SwrMarks);

    /// <summary>
    /// With percent set, po is a 0..1 fraction: 0.5 becomes 50 and lands on 7.15 degrees.
    /// </summary>
    public static double PoDegrees(double po, bool percent) => Along(percent ? Math.Clamp(po, 0, 1) * 100 : po, Lower);

    /// <summary>
    /// alc is scaled by 100 here; 0.3 becomes 30, halfway between marks 20 and 40, giving about
    /// -6.2 degrees.
    /// </summary>
    public static double AlcDegrees(double alc) => Along(alc * 100, AlcMarks);

    public static double RxDegrees(int vu) => Along(Dbfs(vu), RxMarks);

    /// <summary>over / hot / ok / low for the RX level.</summary>
    public static string RxZone(int vu)
    {
        var d = Dbfs(vu);
        // Thresholds in dBFS: above -6 over, above -12 hot, -33 up to -12 ok, below -33 low.
        return d > -6 ? "over" : d > -12 ? "hot" : d >= -33 ? "ok" : "low";
    }

    /// <summary>
    /// Maps a clamped level onto -60..0 dBFS; a level of 90 gives -6 dBFS, the edge of "over".
    /// </summary>
    public static double Dbfs(int vu) => -60 + Ft8AudioLevel.Clamp(vu) / 100.0 * 60;

    // Marks are ascending, so this needs no clamping of its own: value <= marks[0] already
    // returns marks[0].Angle, and value > the last mark already returns marks[^1].Angle.
    private static double Along(double value, (double Value, double Angle)[] marks)
    {
        if (double.IsNaN(value))
        {
            // No reading: park the needle at zero.
            return marks[0].Angle;
        }

        if (value <= marks[0].Value)
        {
            return marks[0].Angle;
        }

        for (var i = 1; i < marks.Length; i++)
        {
            if (value <= marks[i].Value)
            {
                var (v0, a0) = marks[i - 1];
                var (v1, a1) = marks[i];
                var span = v1 - v0;
                // Two marks with equal values would divide by zero, so the lower mark's angle is
                // used instead.
                var f = span <= 0 ? 0 : (value - v0) / span;
                // Linear between neighbouring marks: SWR 2.5 lies halfway from 2 to 3, so -1.9 +
                // (7.15 + 1.9) x 0.5 = 2.625 degrees.
                return a0 + (a1 - a0) * f;
            }
        }

        return marks[^1].Angle;
    }
}
