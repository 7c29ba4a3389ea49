/*
 * Builds the TabItem look for the settings tabs in code. The theme sets transparent, muted, bold
 * monospace defaults and builds each tab's visuals with BuildTabItemTemplate. Its nested styles
 * then restyle named template parts on hover and on selection. The selectors match the "Root" and
 * "AccentBar" names registered in that template, so a renamed part stops reacting to hover or
 * selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace HamCommandCenter.App.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>Flat tab header: muted mono caption, accent bar under the selected tab.</summary>
    internal static ControlTheme CreateTabItemTheme() => new(typeof(TabItem))
    {
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MutedBrush")),
            new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("MonoFont")),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            new Setter(TemplatedControl.FontSizeProperty, 11d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 10, 14, 8)),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<TabItem>(BuildTabItemTemplate)),
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Root"))
            {
                // ARGB 0x10FFFFFF is white at alpha 16/255, about 6%, a faint tint on the hovered
                // tab's Root border.
                Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x10FFFFFFu)) },
            },
            new Style(x => x.Nesting().Class(":selected"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")) },
            },
            new Style(x => x.Nesting().Class(":selected").Template().OfType<Border>().Name("AccentBar"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 1d) },
            },
        },
    };

    /// <summary>
    /// Stacks the header presenter above a 2-pixel accent bar, with a Root border around both that
    /// takes the tab's Background and Padding.
    /// </summary>
    static Control BuildTabItemTemplate(TabItem tab, INameScope scope)
    {
        var header = new ContentPresenter();
        header.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        // Template priority is below style priority, so the theme's styles can still override
        // values set here.
        header.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        header.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        var accentBar = new Border { Name = "AccentBar" };
        // Registering the name lets the theme's Name("AccentBar") selector find this border.
        scope.Register("AccentBar", accentBar);
        accentBar.SetValue(Layoutable.HeightProperty, 2d, BindingPriority.Template);
        accentBar.SetValue(Border.CornerRadiusProperty, new CornerRadius(1), BindingPriority.Template);
        // A dynamic resource lets the bar follow a change to AccentBrush while the tab is shown.
        accentBar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        // The bar is hidden by default. Because this is at Template priority, the :selected
        // style's opacity of 1 wins and shows it on the selected tab only.
        accentBar.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);

        var stack = new StackPanel();
        // Leaves a 6-pixel gap between the caption and the accent bar.
        stack.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        stack.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        stack.Children.Add(header);
        stack.Children.Add(accentBar);

        var root = new Border { Name = "Root" };
        scope.Register("Root", root);
        // Root takes its background and padding from the TabItem, so the theme's transparent
        // background and its 14,10,14,8 padding land on this border.
        root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        root.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        root.Child = stack;
        return root;
    }
}
