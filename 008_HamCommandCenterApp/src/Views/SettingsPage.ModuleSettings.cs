/*
 * Builds the per-module rows and optional extra settings for the tools section of the settings
 * page, and writes feedback into the "ModulesStatus" text block. ModuleLine shows each entry's
 * name, kind, source and state. Its enable/disable and remove buttons call App.Services, report
 * the outcome through ModulesSay, then call PaintModules to redraw the list. ModuleSettings adds a
 * panel only for the "atr" and "rotor" modules, and only while they are loaded and their service
 * flag is on. The file also holds tables that tie search card names to their tabs, plus a helper
 * that sets localized button text.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using HamCommandCenter.App;
using HamCommandCenter.Core;
using static HamCommandCenter.Core.CockpitService;
using HamCommandCenter.Core.Radio;
using System;
using System.Collections.Generic;

namespace HamCommandCenter.App.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Returns null when the entry is switched off, not loaded, or has no extra settings, so the
    /// caller gets nothing to add.
    /// </summary>
    Control? ModuleSettings(ModuleCatalogEntry e) {
        if (!e.On || !e.Row.Loaded) return null;
        var box = new StackPanel { Margin = new Thickness(14, 0, 0, 8) };
        switch (e.Row.Id) {
            case "atr": {
                if (App.Services.AtrModuleOn) {
                    var hostLabel = new TextBlock { Text = I18n.T("radio.atrHost") };
                    hostLabel.Classes.Add("field-label");
                    var host = new TextBox { Text = App.Services.AtrHost, PlaceholderText = I18n.T("radio.atrHostPlaceholder"), MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 240 };
                    host.Classes.Add("setup");
                    // The trimmed text is compared with the current host so that leaving the box
                    // unchanged, or adding only spaces, does not call SetAtrHost. A failure from
                    // SetAtrHost is shown as an error status instead of escaping the handler.
                    host.LostFocus += (_, _) => { if ((host.Text ?? "").Trim() == App.Services.AtrHost) return; try { App.Services.SetAtrHost(host.Text); ModulesSay("ATR-1000 " + (host.Text ?? "").Trim(), false); } catch (Exception ex) { ModulesSay(ex.Message, true); } };
                    var hint = new TextBlock { Text = I18n.T("radio.atrHint"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
                    hint.Classes.Add("subtitle");
                    box.Children.Add(hostLabel);
                    box.Children.Add(host);
                    box.Children.Add(hint);
                    return box;
                }
                // When the ATR service flag is off, the code breaks out to the final return null,
                // even though the entry itself is loaded.
                break;
            }
            case "rotor": {
                if (App.Services.RotorModuleOn) {
                    var hint = new TextBlock { Text = I18n.T("radio.rotorHint"), TextWrapping = TextWrapping.Wrap, FontSize = 11 };
                    hint.Classes.Add("subtitle");
                    box.Children.Add(hint);
                    return box;
                }
                break;
            }
        }
        return null;
    }
    /// <summary>One line of the installed-tools list: name and version, where it came from, and a switch to turn it on or off.</summary>
    Control ModuleLine(ModuleCatalogEntry e) {
        var m = e.Row;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 2) };
        var info = new StackPanel();
        // An empty Name falls back to Id, and a version is appended after two spaces, e.g. "Foo
        // 1.2"; with both empty, only the Id is shown.
        info.Children.Add(new TextBlock { Text = (m.Name.Length > 0 ? m.Name : m.Id) + (m.Version.Length > 0 ? "  " + m.Version : ""), FontWeight = FontWeight.SemiBold });
        // Any source other than "operator" or "built-in" is labelled as coming from the program.
        var source = I18n.T(m.Source == "operator" ? "setup.mod.fromOperator" : m.Source == "built-in" ? "setup.mod.builtIn" : "setup.mod.fromProgram");
        var kind = I18n.T(m.Kind == "tool" ? "setup.mod.tool" : "setup.mod.desk");
        // Only one state is shown, in this order of precedence: problem text, then restart needed,
        // then loaded, otherwise off.
        var state = m.Problem.Length > 0 ? I18n.T("setup.mod.problem", m.Problem)
                : e.NeedsRestart ? I18n.T("setup.mod.restart")
                : m.Loaded ? I18n.T("setup.mod.loaded") : I18n.T("setup.mod.off");
        var line = new TextBlock { Text = kind + " · " + source + " · " + state, TextWrapping = TextWrapping.Wrap };
        line.Classes.Add("subtitle");
        // Uses the app's DangerBrush resource, with IndianRed as the fallback when it is missing
        // or not a brush.
        if (m.Problem.Length > 0) line.Foreground = Avalonia.Application.Current?.FindResource("DangerBrush") as Avalonia.Media.IBrush ?? Brushes.IndianRed;
        info.Children.Add(line);
        row.Children.Add(info);
        if (e.CanTurnOff) {
            var off = new Button { Content = I18n.T(e.On ? "setup.mod.disable" : "setup.mod.enable"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            off.Classes.Add("secondary");
            // Flips the entry's current On value. PaintModules runs after both success and failure
            // so the button label and state line are rebuilt.
            off.Click += (_, _) => { try { App.Services.SetModuleOn(m.Id, !e.On); ModulesSay(I18n.T("setup.mod.restartSay"), false); } catch (Exception ex) { ModulesSay(ex.Message, true); } PaintModules(); };
            Grid.SetColumn(off, 1);
            row.Children.Add(off);
        }
        if (e.CanRemove) {
            var rm = new Button { Content = I18n.T("setup.mod.remove"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            rm.Classes.Add("secondary");
            rm.Click += async (_, _) => {
                // The confirmation dialog needs an owner Window, so without one the click does
                // nothing.
                if (TopLevel.GetTopLevel(this) is not Window w) return;
                // Cancelling leaves the module in place and skips the redraw.
                if (!await ConfirmDialog.AskDiscardAsync(w, I18n.T("setup.mod.removeTitle", m.Name.Length > 0 ? m.Name : m.Id), I18n.T("setup.mod.removeBody"), I18n.T("setup.mod.cancel"), I18n.T("setup.mod.remove"))) return;
                try { App.Services.RemoveModule(m.Id); ModulesSay(I18n.T("setup.mod.restartSay"), false); } catch (Exception ex) { ModulesSay(ex.Message, true); }
                PaintModules();
            };
            Grid.SetColumn(rm, 2);
            row.Children.Add(rm);
        }
        return row;
    }
    void ModulesSay(string text, bool bad) {
        // If the status block cannot be found, the message is silently dropped.
        if (this.Find<TextBlock>("ModulesStatus") is not { } t) return;
        t.Text = text;
        t.Foreground = bad ? (Avalonia.Application.Current?.FindResource("DangerBrush") as Avalonia.Media.IBrush ?? Brushes.IndianRed) : (Avalonia.Application.Current?.FindResource("OkBrush") as Avalonia.Media.IBrush ?? Brushes.LimeGreen);
    }
    static readonly string[] SearchCardNames = { "OnboardCard", "LangCard", "DeskCard", "StationCard", "RadioFormCard", "AudioCard", "ClusterCard", "HamCard", "QrzCard", "MapsCard", "AboutCard" };
    /// <summary>
    /// Maps each card name to the name of the tab that holds it; it also includes ModulesCard,
    /// which the array above does not list.
    /// </summary>
    static readonly Dictionary<string, string> SearchCardTab = new() {
        ["OnboardCard"] = "TabStation", ["LangCard"] = "TabStation", ["DeskCard"] = "TabStation", ["StationCard"] = "TabStation",
        ["RadioFormCard"] = "TabRadio", ["AudioCard"] = "TabRadio",
        ["ClusterCard"] = "TabServices", ["HamCard"] = "TabServices", ["QrzCard"] = "TabServices", ["MapsCard"] = "TabServices",
        ["ModulesCard"] = "TabModules", ["AboutCard"] = "TabAbout",
    };
    /// <summary>
    /// Does nothing when no button with that name exists.
    /// </summary>
    void SetButtonText(string name, string key) { if (this.Find<Button>(name) is { } b) b.Content = I18n.T(key); }
}
