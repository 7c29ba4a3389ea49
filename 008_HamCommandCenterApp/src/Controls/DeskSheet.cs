/*
 * Draws a plain table from one column list: the header and each row get their own grid built from
 * the same widths, so cells line up under their titles. SetColumns should come before Show,
 * because rows get cells only for columns already set. Each row carries its key in its Tag, and
 * selecting it raises KeyChosen with that key.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace HamCommandCenter.App.Controls;

/// <summary>One row of a desk sheet: the key a pick reports, and the cell texts in column order.</summary>
public sealed record DeskLine(string Key, IReadOnlyList<string> Cells);

/// <summary>
/// A plain table for the desk: a header of named columns over a list of rows; choosing a row raises
/// KeyChosen with its key.
/// </summary>
public sealed class DeskSheet : UserControl
{
    private readonly Grid _header = new();
    private readonly ListBox _rows = new();
    private (string Title, GridLength Width)[] _columns = [];

    public event Action<string>? KeyChosen;

    public DeskSheet()
    {
        _rows.SelectionChanged += (_, _) =>
        {
            // A selection that is not a keyed row, such as a cleared selection, raises nothing.
            if (_rows.SelectedItem is Control { Tag: string key }) KeyChosen?.Invoke(key);
        };
        var panel = new DockPanel();
        DockPanel.SetDock(_header, Dock.Top);
        panel.Children.Add(_header);
        panel.Children.Add(_rows);
        Content = panel;
    }

    public void SetColumns(IReadOnlyList<(string Title, GridLength Width)> columns)
    {
        _columns = columns.ToArray();
        _header.Children.Clear();
        // Rows made by an earlier Show keep the old widths until Show runs again.
        _header.ColumnDefinitions = Columns();
        for (var i = 0; i < _columns.Length; i++)
            _header.Children.Add(Cell(_columns[i].Title, i, DeskChrome.Brush("MutedBrush", "#7f8ea3")));
    }

    /// <summary>Replaces every row.</summary>
    public void Show(IReadOnlyList<DeskLine> lines)
    {
        var rows = new List<Control>(lines.Count);
        var ink = DeskChrome.Brush("TextBrush", "#d8e1ec");
        foreach (var line in lines)
        {
            var row = new Grid { Tag = line.Key, ColumnDefinitions = Columns() };
            // Extra cells are dropped and short rows leave trailing columns empty; for example, 4
            // cells under 3 columns shows only the first 3.
            for (var i = 0; i < line.Cells.Count && i < _columns.Length; i++) row.Children.Add(Cell(line.Cells[i], i, ink));
            rows.Add(row);
        }
        _rows.ItemsSource = rows;
    }

    private ColumnDefinitions Columns()
    {
        var defs = new ColumnDefinitions();
        foreach (var (_, width) in _columns) defs.Add(new ColumnDefinition(width));
        return defs;
    }

    private static TextBlock Cell(string text, int column, IBrush ink)
    {
        var cell = new TextBlock
        {
            Text = text, Foreground = ink, FontFamily = DeskChrome.Font("MonoFont"),
            Margin = new Avalonia.Thickness(4, 2), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The column index places the cell under its header, so cell order must match column
        // order.
        Grid.SetColumn(cell, column);
        return cell;
    }
}
