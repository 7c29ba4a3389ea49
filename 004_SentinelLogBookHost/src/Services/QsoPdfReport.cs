/*
 * Draws a search result as a PDF in memory and returns its bytes. Render adds landscape pages
 * through the local NewPage function. NewPage disposes the previous page's graphics, draws the
 * title and match count on the first page only, and repeats the column headings on every page. The
 * variable y tracks the baseline down the page. Each QSO fills the fixed Columns widths, and Fit
 * trims each cell to its width. Fonts come from SystemFontResolver, installed process-wide on
 * first use, which reads font files from system folders.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using SentinelLogBook.Core.Radio;
using SentinelLogBook.Data.HotPath;

namespace SentinelLogBook.Host.Services;

/// <summary>A printable log of a search: a header with who asked and what, then one line a QSO on A4 landscape pages.</summary>
public static class QsoPdfReport
{
    /// <summary>
    /// Values are in points. The column widths sum to 705, which fits inside A4 landscape's
    /// 842-point width less the two 36-point margins (770).
    /// </summary>
    private const double Margin = 36, LineHeight = 13;
    private static readonly (string Title, double Width)[] Columns =
        [("UTC", 95), ("Call", 80), ("Band", 45), ("Mode", 50), ("MHz", 65), ("Sent", 35), ("Rcvd", 35), ("Name", 110), ("Country", 120), ("QSL", 70)];

    public static byte[] Render(string reporterName, string querySummary, IReadOnlyList<QsoRow> rows, int total, bool truncated)
    {
        // The ??= sets the resolver only when none is set yet. GlobalFontSettings is process-wide,
        // so a resolver set earlier elsewhere stays in place.
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        using var doc = new PdfDocument();
        doc.Info.Title = "QSO report";
        // SystemFontResolver ignores the family name and chooses only by bold, so this text may
        // render in Liberation Sans or Arial when DejaVu is absent.
        var font = new XFont("DejaVu Sans", 8);
        var bold = new XFont("DejaVu Sans", 10, XFontStyleEx.Bold);
        XGraphics? gfx = null;
        double y = 0;
        var page = 0;

        void NewPage()
        {
            gfx?.Dispose();
            var p = doc.AddPage();
            p.Orientation = PdfSharp.PageOrientation.Landscape;
            gfx = XGraphics.FromPdfPage(p);
            page++;
            y = Margin;
            if (page == 1)
            {
                gfx.DrawString($"QSO report for {reporterName} · {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC", bold, XBrushes.Black, Margin, y);
                y += LineHeight;
                // For example, 500 rows out of 1200 matches reads "500 of 1200 matching QSOs
                // (truncated)".
                var count = truncated ? $"{rows.Count} of {total} matching QSOs (truncated)" : $"{total} matching QSOs";
                gfx.DrawString($"{querySummary} · {count}", font, XBrushes.Black, Margin, y);
                y += LineHeight * 1.5;
            }
            var x = Margin;
            foreach (var (title, width) in Columns)
            {
                gfx.DrawString(title, bold, XBrushes.Black, x, y);
                x += width;
            }
            y += LineHeight;
        }

        NewPage();
        foreach (var r in rows)
        {
            // The break is checked before each row. A4 landscape is 595 points high, so a new page
            // starts once y passes 559. The first page's rows begin at y = 81.5 after the title
            // and headings.
            if (y > gfx!.PageSize.Height - Margin) NewPage();
            string[] cells =
            [
                r.StartUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), r.ContactedCall, r.Band, r.Mode,
                Bands.HzToMhz(r.FreqHz), r.RstSent, r.RstRcvd, r.Name, r.CountryName ?? "",
                string.Join(" ", new[] { ("L", r.Lotw), ("Q", r.Qrz), ("E", r.Eqsl), ("C", r.Clublog) }.Where(c => c.Item2 == "Y").Select(c => c.Item1)),
            ];
            var x = Margin;
            for (var i = 0; i < Columns.Length; i++)
            {
                gfx!.DrawString(Fit(cells[i], Columns[i].Width, font, gfx), font, XBrushes.Black, x, y);
                x += Columns[i].Width;
            }
            y += LineHeight;
        }
        // Disposes the last page's graphics before saving; NewPage disposes the earlier ones.
        gfx?.Dispose();
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Cuts a cell's text so it stays inside its column.</summary>
    private static string Fit(string text, double width, XFont font, XGraphics gfx)
    {
        while (text.Length > 0 && gfx.MeasureString(text, font).Width > width - 4) text = text[..^1];
        // The loop above drops one trailing character at a time until the measured width fits the
        // column less 4 points, so the result is the longest prefix that fits, or empty when even
        // one character is too wide.
        return text;
    }

    /// <summary>Finds the report's sans-serif face among the system's fonts: DejaVu Sans or Liberation Sans
    /// (Linux), else Arial (Windows).</summary>
    private sealed class SystemFontResolver : IFontResolver
    {
        /// <summary>
        /// Each folder is searched recursively, and folders that do not exist are skipped.
        /// </summary>
        private static readonly string[] Folders =
        [
            "/usr/share/fonts", "/usr/local/share/fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        ];
        /// <summary>
        /// Order sets preference: each file name is tried across every folder before the next name,
        /// so a DejaVu file anywhere beats Liberation or Arial.
        /// </summary>
        private static readonly string[] Regular = ["DejaVuSans.ttf", "LiberationSans-Regular.ttf", "arial.ttf"];
        private static readonly string[] Bold = ["DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf", "arialbd.ttf"];

        /// <summary>
        /// Every family maps to one of two face names, "bold" or "regular"; italic is ignored.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "bold" : "regular");

        public byte[]? GetFont(string faceName)
        {
            foreach (var name in faceName == "bold" ? Bold : Regular)
                foreach (var folder in Folders.Where(Directory.Exists))
                    if (Directory.EnumerateFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault() is { } file)
                        return File.ReadAllBytes(file);
            // Null when no candidate file exists in any folder.
            return null;
        }
    }
}
