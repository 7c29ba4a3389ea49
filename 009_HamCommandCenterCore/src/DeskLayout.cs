namespace HamCommandCenter.Core;

/// <summary>Pure layout math — no Win32 (testable on any OS).</summary>
public static class DeskLayout
{
    public readonly record struct PixelRect(int X, int Y, int W, int H);

    public const int DeskWidthPx = 1920;
    public const int DeskHeightPx = 1080;
    public const int DeskInsetPx = 20;

    /// <summary>
    /// Fit the desk canvas into the work area, centered; a desk that fills a large
    /// work area is shrunk by the inset on each side.
    /// </summary>
    public static PixelRect FitDeskWork(
        PixelRect work,
        int deskW = DeskWidthPx,
        int deskH = DeskHeightPx,
        int inset = DeskInsetPx)
    {
        // Inset is clamped to 0–48 px; the extra size checks below keep the inset from making the
        // width or height zero or negative.
        inset = Math.Clamp(inset, 0, 48);
        var workW = Math.Max(work.W, 1);
        var workH = Math.Max(work.H, 1);

        var fitW = Math.Min(Math.Max(deskW, 1), workW);
        var fitH = Math.Min(Math.Max(deskH, 1), workH);

        // Catalog / oversize → fill monitor work area.
        var isCatalogDesk = fitW >= workW && fitH >= workH;
        // Only inset a true full-size OPS deck on a fat work area — never a right pop tool.
        var insetOnFatWork = workW >= 1600 && workH >= 900;
        // Insets only when the desk would fill the work area and that area is at least 1600×900,
        // so a full 1920×1080 work area gives 1880×1040 at offset 20,20 with the default inset.
        if (isCatalogDesk && insetOnFatWork && workW > inset * 2 && workH > inset * 2)
        {
            fitW = workW - inset * 2;
            fitH = workH - inset * 2;
        }

        // Centres the desk within the work area; odd leftovers round down, so the extra pixel goes
        // to the right or bottom.
        var x = work.X + Math.Max(0, (workW - fitW) / 2);
        var y = work.Y + Math.Max(0, (workH - fitH) / 2);
        return new PixelRect(x, y, fitW, fitH);
    }

    /// <summary>DIP desk size × content zoom → physical pixels, then fit to work area.</summary>
    public static PixelRect FitDeskWorkScaled(
        PixelRect work,
        double scale,
        int deskWDips = DeskWidthPx,
        int deskHDips = DeskHeightPx,
        int inset = DeskInsetPx)
    {
        // A NaN or very small scale falls back to 1.0, and large scales are capped at 8, so the
        // desk size stays bounded.
        if (double.IsNaN(scale) || scale < 0.25)
            scale = 1.0;
        if (scale > 8.0)
            scale = 8.0;

        var physW = Math.Max(1, (int)Math.Round(deskWDips * scale));
        var physH = Math.Max(1, (int)Math.Round(deskHDips * scale));

        // DIP work size — matches Window gate; use for inset decision too.
        var workDipW = work.W / scale;
        var workDipH = work.H / scale;

        // The inset is decided in DIPs: at scale 2, a 2560×1440 physical work area is 1280×720
        // DIPs, so it gets no inset.
        var insetDips = workDipW >= 1600 && workDipH >= 900 ? inset : 0;
        // The inset passes through in pixels; FitDeskWork repeats its own physical 1600×900 test.
        return FitDeskWork(work, physW, physH, insetDips);
    }

    /// <summary>True when the deck covers the work rect (fills the screen).</summary>
    public static bool FillsWorkArea(PixelRect work, double scale)
    {
        var d = FitDeskWorkScaled(work, scale);
        // With an inset applied the desk is smaller than the work area, so this is true only when
        // no inset applied.
        return d.W >= Math.Max(work.W, 1) && d.H >= Math.Max(work.H, 1);
    }
}
