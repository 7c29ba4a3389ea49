using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace HamCommandCenter.App.Views;

/// <summary>
/// Small in-app confirmation dialog (always an app window, never a native
/// message box).
/// Used to guard leaving SETUP with unsaved changes.
/// </summary>
public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Defaults to false, so closing the window without a button (title bar or Esc) reports "keep
    /// editing".
    /// </summary>
    private bool _result;

    public ConfirmDialog()
    {
        InitializeComponent();
    }

    private void Stay_Click(object? sender, RoutedEventArgs e)
    {
        _result = false;
        Close();
    }

    private void Discard_Click(object? sender, RoutedEventArgs e)
    {
        _result = true;
        Close();
    }

    /// <summary>
    /// Shows an Avalonia dialog with custom title/body/labels and
    /// returns true if the user chose the discard action.
    /// </summary>
    public static async Task<bool> AskDiscardAsync(
        Window owner,
        string title,
        string body,
        string stayLabel,
        string discardLabel)
    {
        var dlg = new ConfirmDialog();
        // The null-forgiving lookups rely on these names matching x:Name in ConfirmDialog.axaml;
        // renaming one there throws here.
        dlg.FindControl<TextBlock>("MsgTitle")!.Text = title;
        dlg.FindControl<TextBlock>("MsgBody")!.Text = body;
        dlg.FindControl<Button>("StayButton")!.Content = stayLabel;
        dlg.FindControl<Button>("DiscardButton")!.Content = discardLabel;
        // Completes only when the window closes, after a click handler has set _result.
        await dlg.ShowDialog(owner);
        return dlg._result;
    }
}
