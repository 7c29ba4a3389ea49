using Avalonia.Controls;
using HamCommandCenter.Core;

namespace HamCommandCenter.App;

public partial class MainWindow : Window, IDeckHost
{
    /// <summary>A mode rail button with its label and the i18n keys for its text and tooltip.</summary>
    private sealed record ModeRailButton(Button Button, TextBlock Label, string Key, string TipKey, string Fallback);
}
