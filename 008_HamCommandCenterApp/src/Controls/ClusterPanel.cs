/*
 * Shows DX spots as rows in a six-column DeskSheet and raises Chosen when the sheet reports a
 * chosen row. Each row key is also stored in a map back to its spot, so the sheet only deals in
 * strings and the panel turns a key back into a spot. Show rebuilds the map and the rows together
 * on every call. DeskChrome reads brushes, fonts and numbers from the running application's
 * resources and falls back when a resource is missing.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace HamCommandCenter.App.Controls;

/// <summary>
/// DX Cluster. Choosing a spot in the list raises Chosen with that spot.
/// </summary>
public sealed class ClusterPanel : UserControl
{
    readonly DeskSheet _sheet = new();
    /// <summary>
    /// Row key to spot, compared ordinally; it holds only the spots from the latest Show call.
    /// </summary>
    readonly Dictionary<string, ClusterSpot> _byKey = new(StringComparer.Ordinal);

    public event Action<ClusterSpot>? Chosen;

    public ClusterPanel()
    {
        Background = DeskChrome.Brush("AppBgBrush", "#070b12");
        _sheet.SetColumns(new[]
        {
            ("UTC", new Avalonia.Controls.GridLength(64)),
            ("CALL", new Avalonia.Controls.GridLength(120)),
            ("kHz", new Avalonia.Controls.GridLength(80)),
            ("MODE", new Avalonia.Controls.GridLength(64)),
            ("REL", new Avalonia.Controls.GridLength(52)),
            ("DXCC", new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)),
        });
        _sheet.KeyChosen += key =>
        {
            // A key with no entry in the map raises nothing.
            if (_byKey.TryGetValue(key, out var spot)) Chosen?.Invoke(spot);
        };
        Content = _sheet;
    }

    /// <summary>Replaces the whole list.</summary>
    public void Show(IReadOnlyList<ClusterSpot> spots)
    {
        // Clearing first means keys from an earlier list no longer resolve to spots.
        _byKey.Clear();
        var lines = new List<DeskLine>(spots.Count);
        foreach (var s in spots)
        {
            // Two spots with the same time, call and kHz text get the same key. Both rows are
            // added, but the later spot wins in the map, so choosing either row raises the later
            // one.
            var key = $"{s.Utc}|{s.Call}|{s.KhzText}";
            _byKey[key] = s;
            lines.Add(new DeskLine(key, new[] { s.Utc, s.Call, s.KhzText, s.Mode, s.Rel, s.Dxcc }));
        }
        _sheet.Show(lines);
    }
}

/// <summary>Resolves a brush, font or number from the application resources, with a fallback.</summary>
internal static class DeskChrome
{
    public static IBrush Brush(string key, string fallback)
    {
        // The resource is used only when it exists and is an IBrush. Otherwise the fallback text
        // is parsed as a colour, such as "#070b12".
        if (Avalonia.Application.Current?.TryGetResource(key, null, out var r) == true && r is IBrush b) return b;
        return new SolidColorBrush(Avalonia.Media.Color.Parse(fallback));
    }

    public static FontFamily Font(string key)
    {
        if (Avalonia.Application.Current?.TryGetResource(key, null, out var r) == true && r is FontFamily f) return f;
        return FontFamily.Default;
    }

    public static double Num(string key, double fallback)
    {
        // Only a boxed double matches here, so a resource stored as an int returns the fallback.
        if (Avalonia.Application.Current?.TryGetResource(key, null, out var r) == true && r is double d) return d;
        return fallback;
    }
}
