/*
 * Shows the station manual as a topic list beside an article panel, with topics taken from
 * I18n.HelpTopics. ReloadCatalog fills the list when the window is built and again after each
 * I18n.Changed. It keeps the selected topic across reloads by matching its Id. When the selection
 * changes, the article is cleared and each block string of the topic is rendered. Render handles
 * heading, bullet and paragraph shapes, and AppendInlines scans each line for backtick code,
 * double-asterisk bold and http(s) links. Escape or F1 closes the window, and closing detaches the
 * language handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using HamCommandCenter.Core;

namespace HamCommandCenter.App.Views;

/// <summary>
/// Window `?` — the operator's station manual. Nothing here is shown during
/// operation; an artifact only exists when somebody opens it. That is why it
/// can stay complete.
/// </summary>
public partial class HelpWindow : Window
{
    /// <summary>
    /// These are looked up by name once the XAML is loaded; the `!` assumes each named control
    /// exists in the markup.
    /// </summary>
    private readonly ListBox _topics;
    private readonly TextBlock _kicker;
    private readonly TextBlock _title;
    private readonly StackPanel _article;

    // The index is exposed by Core (I18n.HelpTopics). Data stays in Core;
    // layout stays here.
    private IReadOnlyList<HelpTopic> _catalog = Array.Empty<HelpTopic>();

    public HelpWindow()
    {
        // Load must come first, otherwise the FindControl lookups below have no tree to search.
        AvaloniaXamlLoader.Load(this);
        _topics = this.FindControl<ListBox>("TopicList")!;
        _kicker = this.FindControl<TextBlock>("KickerText")!;
        _title = this.FindControl<TextBlock>("TitleText")!;
        _article = this.FindControl<StackPanel>("ArticleHost")!;
        // The topic list is filled, and a topic selected, before the window opens, so the list has
        // something to focus.
        ReloadCatalog();
        KeyDown += OnKeyDown;
        Opened += (_, _) => _topics.Focus();
        // I18n.Changed is static, so it holds a reference to this window until it is unsubscribed
        // on Closed.
        I18n.Changed += OnLang;
        Closed += (_, _) => I18n.Changed -= OnLang;
    }

    /// <summary>
    /// Post queues the reload on the UI thread, so the controls are updated there whichever thread
    /// raises Changed.
    /// </summary>
    private void OnLang() => Avalonia.Threading.Dispatcher.UIThread.Post(ReloadCatalog);

    /// <summary>Rebuild the catalog in the active language, keeping the topic the operator was reading.</summary>
    public void ReloadCatalog()
    {
        ApplyChrome();
        // The selected Id is read before Items.Clear, because clearing the list discards the
        // selection.
        var open = (_topics.SelectedItem as ListBoxItem)?.Tag?.ToString();
        _catalog = I18n.HelpTopics();
        _topics.Items.Clear();
        foreach (var t in _catalog)
        {
            _topics.Items.Add(new ListBoxItem
            {
                Content = t.Title,
                Tag = t.Id,
                Padding = new Thickness(12, 8),
            });
        }
        // keep stays 0 when the old Id is missing from the new catalog or nothing was selected, so
        // the first topic is shown; an open Id found at index 3 gives keep = 3.
        var keep = 0;
        for (var i = 0; i < _catalog.Count; i++)
            if (_catalog[i].Id == open) { keep = i; break; }
        // An empty catalog gets -1, meaning no selection.
        _topics.SelectedIndex = _catalog.Count > 0 ? keep : -1;
    }

    private void ApplyChrome()
    {
        Title = I18n.T("help.win");
        // These captions are optional; a control that is not found is simply skipped.
        if (this.FindControl<TextBlock>("HelpSubtitle") is { } sub) sub.Text = I18n.T("help.subtitle");
        if (this.FindControl<TextBlock>("HelpStamp") is { } st) st.Text = I18n.T("help.stamp");
        if (this.FindControl<TextBlock>("HelpEsc") is { } esc) esc.Text = I18n.T("help.esc");
        if (this.FindControl<TextBlock>("HelpKeys") is { } keys) keys.Text = I18n.T("help.setupKeys");
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Marking the key handled stops further processing of that key press.
        if (e.Key is Key.Escape or Key.F1) { Close(); e.Handled = true; }
    }

    private void TopicList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var id = (_topics.SelectedItem as ListBoxItem)?.Tag?.ToString();
        // With an empty catalog the previous article is left as it was. With no selection, id is
        // null, so FirstOrDefault normally finds nothing and the first topic is used.
        if (_catalog.Count == 0) return;
        var topic = _catalog.FirstOrDefault(t => t.Id == id) ?? _catalog[0];

        _kicker.Text = topic.Kicker;
        _title.Text = topic.Title;
        _article.Children.Clear();
        foreach (var block in topic.Blocks)
            _article.Children.Add(Render(block));
    }

    // ---- prose rendering --------------------------------------------------
    // Deliberately only three block shapes and two inline shapes. Anything
    // more and this quietly becomes a markdown dependency.

    private static Control Render(string block)
    {
        // A heading is the text after "# " and gets no inline parsing.
        if (block.StartsWith("# ", StringComparison.Ordinal))
        {
            return new TextBlock { Text = block[2..], Classes = { "help-h" } };
        }

        // A "- " prefix is stripped and replaced by a middle-dot run before the inline text.
        var bullet = block.StartsWith("- ", StringComparison.Ordinal);
        var text = bullet ? block[2..] : block;

        var line = new TextBlock
        {
            Classes = { bullet ? "help-li" : "help-p" },
            TextWrapping = TextWrapping.Wrap,
        };
        if (bullet) line.Inlines?.Add(new Avalonia.Controls.Documents.Run("·  "));

        AppendInlines(line, text);
        return line;
    }

    /// <summary>`code` in a monospace font, **bold** inline, http(s) → link.</summary>
    private static void AppendInlines(TextBlock line, string text)
    {
        // Every branch advances i, so the scan always ends at text.Length.
        var i = 0;
        while (i < text.Length)
        {
            if (text[i] == '`')
            {
                // IndexOf returns -1 when there is no closing backtick, which fails end > i, so
                // the backtick falls through and is handled as literal text.
                var end = text.IndexOf('`', i + 1);
                if (end > i)
                {
                    line.Inlines?.Add(new Avalonia.Controls.Documents.Run(text[(i + 1)..end])
                    {
                        FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
                        FontWeight = FontWeight.Bold,
                        Foreground = new SolidColorBrush(Color.Parse("#FFB300")),
                    });
                    // Resume just past the closing backtick.
                    i = end + 1;
                    continue;
                }
            }

            if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                // Tracing "**a**" from i = 0: the search starts at 2 and finds 3, the run is
                // text[2..3] = "a", and i becomes 5.
                var end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (end > i)
                {
                    line.Inlines?.Add(new Avalonia.Controls.Documents.Run(text[(i + 2)..end])
                    {
                        FontWeight = FontWeight.Bold,
                        Foreground = new SolidColorBrush(Color.Parse("#E8EEF6")),
                    });
                    i = end + 2;
                    continue;
                }
            }

            // This is tried only after code and bold, so a URL inside backticks stays inside the
            // code run.
            if (TryTakeHttp(text, i, out var consumed, out var url))
            {
                // A clickable inline; URLs embed inside sentences.
                line.Inlines?.Add(new Avalonia.Controls.Documents.InlineUIContainer
                {
                    Child = MakeHttpLink(url),
                });
                i += consumed;
                continue;
            }

            // A literal run goes up to the next opening delimiter; an
            // unmatched delimiter is taken as plain text.
            var next = NextMark(text, i);
            // next equals i when the character at i is a delimiter that did not match, such as a
            // lone backtick, an unclosed ** or an http prefix that failed validation. Taking one
            // character keeps the loop moving.
            if (next == i) next = i + 1;
            line.Inlines?.Add(new Avalonia.Controls.Documents.Run(text[i..next]));
            i = next;
        }
    }

    /// <summary>Embeds inside inline prose.</summary>
    private static HyperlinkButton MakeHttpLink(string url)
    {
        // Zero padding, margin and border let the button sit flush inside the surrounding text.
        var link = new HyperlinkButton
        {
            Content = url,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            FontSize = 13,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Color.Parse("#4FC3F7")),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // NavigateUri is set only for an absolute http or https URI; otherwise the button shows
        // the text with no target.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            link.NavigateUri = uri;
        }
        return link;
    }

    /// <summary>True http(s) only — no javascript:, file:, or bare domain guesses.</summary>
    private static bool TryTakeHttp(string text, int start, out int length, out string url)
    {
        length = 0;
        url = "";
        // The scheme must begin exactly at start; matching ignores case.
        if (!StartsHttp(text, start)) return false;

        // The URL runs until whitespace, a quote or an angle bracket.
        var end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end])
                                  && text[end] is not ('"' or '\'' or '<' or '>'))
            end++;
        // Don’t swallow sentence punctuation or an orphan closing bracket.
        while (end > start && text[end - 1] is ')' or ',' or '.' or ':' or ';' or ']')
            end--;
        url = text[start..end];
        // Text that does not parse as an absolute http(s) URI is refused, and the caller then
        // shows it as plain text.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;

        // The returned length tells AppendInlines how far to advance; anything after the trimmed
        // end is read as ordinary text.
        length = end - start;
        return length > 0;
    }

    private static bool StartsHttp(string text, int start)
        => start < text.Length &&
           (text.AsSpan(start).StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || text.AsSpan(start).StartsWith("http://", StringComparison.OrdinalIgnoreCase));

    private static int IndexOfHttp(string text, int start)
    {
        // The earliest of the two prefixes wins; -1 is returned when neither occurs.
        var s = text.IndexOf("https://", start, StringComparison.OrdinalIgnoreCase);
        var h = text.IndexOf("http://", start, StringComparison.OrdinalIgnoreCase);
        if (s < 0) return h;
        if (h < 0) return s;
        return Math.Min(s, h);
    }

    /// <summary>Next index where a render must change (backtick span, **bold**, or an embedded URL start).</summary>
    private static int NextMark(string text, int start)
    {
        // Missing marks return -1 and are filtered out. With no marks left, text.Length is
        // returned, so the rest becomes one literal run.
        var next = text.IndexOf('`', start);
        var bold = text.IndexOf("**", start, StringComparison.Ordinal);
        var http = IndexOfHttp(text, start);
        var candidates = new[] { next, bold, http }.Where(n => n >= 0).ToArray();
        return candidates.Length == 0 ? text.Length : candidates.Min();
    }
}
