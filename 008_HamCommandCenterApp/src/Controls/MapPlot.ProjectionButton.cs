using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace HamCommandCenter.App.Controls;

// The map's projection button and the press that starts a drag, a tap or a switch of projection.
public sealed partial class MapPlot
{
    /// <summary>The projection switch in the top-left corner: it names the projection a press turns to.</summary>
    void DrawButton(DrawingContext ctx)
    {
        ctx.FillRectangle(Bg, ButtonRect);
        ctx.DrawRectangle(MutePen, ButtonRect);
        var label = _kind == MapProjectionKind.Mercator ? "AZIMUTHAL" : "MERCATOR";
        var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 10, Amber);
        ctx.DrawText(text, new Point(ButtonRect.X + (ButtonRect.Width - text.Width) / 2,
            ButtonRect.Y + (ButtonRect.Height - text.Height) / 2));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        if (ButtonRect.Contains(p))
        {
            ToggleProjection();
            e.Handled = true;
            return;
        }
        // The press is remembered; a move past 4 px makes it a drag, a release without one a tap.
        _drag = p;
        _dragged = false;
        e.Pointer.Capture(this);
        e.Handled = true;
    }
}
