/*
 * Draws a square vector logo whose geometry is expressed as fractions of the side length s, and
 * can follow it with a two-run "HAM CONSOLE" wordmark. MeasureOverride builds the two text runs
 * and caches them in fields, and Render reads that cache, so the wordmark appears only after a
 * measure pass with Word set. The static constructor makes a change to either property trigger a
 * new measure and a redraw, which keeps the cached text in step with the size. MarkSize is clamped
 * to at least 8 in both passes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace HamCommandCenter.App.Controls;

// The ham-console identity. Drawn from the product's own colors -- no icon
// font, no emoji:
//   a rounded dark plate, two vertical accent rods, a framed panel between
//   them carrying a sine trace, and (at larger sizes) a small hash mark right
//   of the rods. With Word set, the "HAM CONSOLE" wordmark follows the mark.
public sealed class StationMark : Control
{
    /// <summary>
    /// Default 28 is also the smallest size at which Render adds the hash mark.
    /// </summary>
    public static readonly StyledProperty<double> MarkSizeProperty =
        AvaloniaProperty.Register<StationMark, double>(nameof(MarkSize), 28);

    public static readonly StyledProperty<bool> WordProperty =
        AvaloniaProperty.Register<StationMark, bool>(nameof(Word), true);

    /// <summary>
    /// Set only by MeasureOverride when Word is true, and null until then. Render skips the
    /// wordmark while either field is null.
    /// </summary>
    private FormattedText? _ham;
    private FormattedText? _console;

    public double MarkSize
    {
        get => GetValue(MarkSizeProperty);
        set => SetValue(MarkSizeProperty, value);
    }

    public bool Word
    {
        get => GetValue(WordProperty);
        set => SetValue(WordProperty, value);
    }

    static StationMark()
    {
        // Both properties change the desired width (Word adds the text runs), so a redraw alone
        // would leave the layout stale.
        AffectsMeasure<StationMark>(MarkSizeProperty, WordProperty);
        AffectsRender<StationMark>(MarkSizeProperty, WordProperty);
    }

    public override void Render(DrawingContext context)
    {
        double s = Math.Max(8, MarkSize);
        var accent = DeskChrome.Brush("DeskAccentBrush", "#3EC8E8");
        var field = new SolidColorBrush(Color.Parse("#081225"));
        var ink = new SolidColorBrush(Color.Parse("#050B18"));

        // Bezel plate.
        context.DrawRectangle(field, null, new RoundedRect(new Rect(0, 0, s, s), s * 0.22));

        // Two vertical rods.
        double rodW = s * 0.11;
        // Worked example at s = 28: rodW = 3.08, and the rods span x 7.14–10.22 and 17.78–20.86,
        // leaving a gap of 7.56 for the panel.
        double rodTop = s * 0.20;
        double rodBottom = s * 0.80;
        double leftRod = s * 0.31;
        double rightRod = s * 0.69;
        Capsule(context, accent, leftRod - rodW / 2, rodTop, rodW, rodBottom - rodTop);
        Capsule(context, accent, rightRod - rodW / 2, rodTop, rodW, rodBottom - rodTop);

        // Bezel panel between the rods.
        double panelL = leftRod + rodW / 2;
        double panelR = rightRod - rodW / 2;
        double panelH = s * 0.24;
        var panel = new Rect(panelL, (s - panelH) / 2, panelR - panelL, panelH);
        var bezelPen = new Pen(accent, Math.Max(1, s * 0.016));
        // A corner radius of half the height turns both ends of the panel into full semicircles.
        context.DrawRectangle(ink, bezelPen, new RoundedRect(panel, panelH / 2));

        // Sine trace through the panel, two full periods.
        var trace = new StreamGeometry();
        using (var gc = trace.Open())
        {
            double mid = s * 0.50, ampl = panelH * 0.20;
            // The trace is inset by 0.42 of the panel height at each end so it stays clear of the
            // rounded caps, and its amplitude is 0.2 of that height.
            double x0 = panel.X + panelH * 0.42, x1 = panel.Right - panelH * 0.42;
            gc.BeginFigure(new Point(x0, mid), false);
            const int steps = 32;
            for (int i = 1; i <= steps; i++)
            {
                double u = i / (double)steps;
                // As u runs from 0 to 1, the angle covers 4π, which is two periods in 32 segments.
                // The minus sign makes the trace rise first, because screen y grows downward.
                double y = mid - Math.Sin(u * Math.PI * 4) * ampl;
                gc.LineTo(new Point(x0 + (x1 - x0) * u, y), true);
            }
            gc.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(accent, Math.Max(1, s * 0.030)) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, trace);

        // Hash mark right of the rods.
        if (s >= 28)
            DrawHash(context, accent, s, rightRod + rodW / 2);

        if (!Word || _ham is null || _console is null) return;
        double textX = s + 10;
        // Centres the text on the mark. The offset is clamped at 0 when the text is taller, which
        // matches the Max height returned by MeasureOverride.
        double textY = Math.Max(0, (s - _ham.Height) / 2);
        context.DrawText(_ham, new Point(textX, textY));
        context.DrawText(_console, new Point(textX + _ham.Width + 6, textY));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double s = Math.Max(8, MarkSize);
        if (!Word) return new Size(s, s);
        var face = DeskChrome.Font("DeskUiFont");
        // The font scales with the mark but never drops below 11. At s = 28 it is 14.56.
        double size = Math.Max(11, s * 0.52);
        _ham = Line("HAM", face, FontWeight.SemiBold, size, DeskChrome.Brush("DeskInkBrush", "#E6EDF6"));
        _console = Line("CONSOLE", face, FontWeight.Normal, size, DeskChrome.Brush("DeskAccentBrush", "#3EC8E8"));
        // Width adds the same 10 and 6 gaps that Render uses to place the two runs.
        return new Size(s + 10 + _ham.Width + 6 + _console.Width, Math.Max(s, _ham.Height));
    }

    private static FormattedText Line(string text, FontFamily face, FontWeight weight, double size, IBrush brush) =>
        new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(face, FontStyle.Normal, weight), size, brush);

    private static void Capsule(DrawingContext context, IBrush fill, double x, double y, double w, double h) =>
        context.DrawRectangle(fill, null, new RoundedRect(new Rect(x, y, w, h), w / 2));

    /// <summary>
    /// Draws a grid mark in an mh-sized box starting 0.05·s beyond the right rod's outer edge. Its
    /// verticals sit at 34% and 66% of mh, and its horizontals sit 0.16·mh above and below a line
    /// slightly above centre.
    /// </summary>
    private static void DrawHash(DrawingContext context, IBrush accent, double s, double after)
    {
        var pen = new Pen(accent, Math.Max(1, s * 0.022)) { LineCap = PenLineCap.Round };
        double left = after + s * 0.05;
        double mh = s * 0.11;
        double mid = s * 0.44;
        double x1 = left + mh * 0.34, x2 = left + mh * 0.66;
        context.DrawLine(pen, new Point(x1, mid - mh / 2), new Point(x1, mid + mh / 2));
        context.DrawLine(pen, new Point(x2, mid - mh / 2), new Point(x2, mid + mh / 2));
        context.DrawLine(pen, new Point(left,     mid - mh * 0.16), new Point(left + mh, mid - mh * 0.16));
        context.DrawLine(pen, new Point(left,     mid + mh * 0.16), new Point(left + mh, mid + mh * 0.16));
    }
}
