/*
 * Builds two Avalonia data templates that show each bound item's ListName in an ellipsis-trimmed
 * TextBlock: an item version with the UiFont resource and 240 minimum width, and a plain static
 * selection version.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

// ReSharper disable once CheckNamespace
namespace HamCommandCenter.App.Views;

public partial class RadioSetupWindow : UserControl
{
    private IDataTemplate CreateListNameItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ListName"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Looked up each time the template builds a control; if UiFont is absent or not a
            // FontFamily, the inherited font stays.
            if (this.TryFindResource("UiFont", out var font) && font is FontFamily fontFamily)
                textBlock.FontFamily = fontFamily;
            textBlock.MinWidth = 240d;
            return textBlock;
        });

    /// <summary>
    /// Static because it reads no resources from this control.
    /// </summary>
    private static IDataTemplate CreateListNameSelectionTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ListName"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
}
