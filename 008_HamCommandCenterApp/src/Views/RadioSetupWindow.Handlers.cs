/*
 * Wires the radio setup view's controls to the shared rig service. Each reopen path (port change,
 * PTT port change, Test, Apply) first clears the LAN bind-all warning gate, then copies the form
 * into the rig settings with SaveTo. It then reopens the radio on a worker thread and reports into
 * ProbeText with the cached brushes. The _ready and _fillingPorts flags keep handlers quiet while
 * the form is being filled or reverted in code. Link, model and PTT selection helpers show or hide
 * panels and hints to match the chosen link type.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Radio;

namespace HamCommandCenter.App.Views;

public partial class RadioSetupWindow : UserControl
{
    /// <summary>
    /// Only acts on a user choice after loading. A port equal to the last applied one, compared
    /// case-insensitively (so "com3" after "COM3" is ignored), does not reopen the radio.
    /// </summary>
    private async void OnPortChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _fillingPorts) return;
        // A blank selection is ignored rather than applied.
        var p = SelectedName(PortBox);
        if (string.IsNullOrWhiteSpace(p)) return;
        if (string.Equals(p, _appliedPort, System.StringComparison.OrdinalIgnoreCase)) return;
        _appliedPort = p;
        await ApplyLiveAsync(I18n.T("radio.switchingPort", p), I18n.T("radio.usingPort", p));
    }

    /// <summary>
    /// An empty or null selection means "use the main port". It is compared as "" against the last
    /// applied PTT port, so repeated empty selections do not reopen anything.
    /// </summary>
    private async void OnPttPortChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _fillingPorts) return;
        var t = SelectedName(PttPortBox) ?? "";
        if (string.Equals(t, _appliedPttPort ?? "", System.StringComparison.OrdinalIgnoreCase)) return;
        _appliedPttPort = t;
        var label = t.Length == 0 ? I18n.T("radio.pttPortSame") : t;
        await ApplyLiveAsync(I18n.T("radio.switchingPort", label), I18n.T("radio.usingPort", label));
    }

    /// <summary>
    /// Shared live-reopen path for the two port combos. Unlike Test and Apply, it leaves
    /// _appliedPort and _appliedPttPort to its callers.
    /// </summary>
    private async Task ApplyLiveAsync(string working, string done)
    {
        // A declined LAN warning aborts before SaveTo, so the bind-all choice is never written.
        if (!await EnsureLanBindAllowedAsync()) return;
        SaveTo(App.Services.Rig.Settings);
        ProbeText.Foreground = _muted ?? Avalonia.Media.Brushes.Gray; ProbeText.Text = working;
        // Both buttons stay disabled until the finally block, so a second reopen cannot start
        // while this one runs.
        ApplyButton.IsEnabled = false; TestButton.IsEnabled = false;
        try
        {
            // The reopen saves and restarts off the UI thread; the await returns to the UI thread
            // before the text updates.
            await Task.Run(OpenSavedRadio);
            ProbeText.Text = done;
            RefreshStatus();
        }
        catch (System.Exception ex)
        {
            App.Services.Rig.Log.Write("port: {0}", ex.Message);
            // Show code + detailed message from StatusText (never fall back silently to StatusMessage).
            ProbeText.Text = App.Services.Rig.Rig.StatusText;
            ProbeText.Foreground = _danger;
        }
        finally { ApplyButton.IsEnabled = true; TestButton.IsEnabled = true; }
    }

    /// <summary>
    /// UpdateClientHint runs before the _ready check, so the hint follows the box even during
    /// loading or a code-driven revert.
    /// </summary>
    private async void OnBindAllChanged(object? sender, RoutedEventArgs e)
    {
        UpdateClientHint();
        if (!_ready) return;
        if (BindAllBox.IsChecked != true)
        {
            // Unticking drops the acknowledgement, so ticking again prompts again.
            _lanAcknowledged = false;
            return;
        }

        if (_lanAcknowledged)
            return;

        if (await ConfirmLanBindAsync())
        {
            _lanAcknowledged = true;
            return;
        }

        // Clearing _ready makes the change event raised by this revert return after refreshing the
        // hint, instead of prompting a second time.
        _ready = false;
        BindAllBox.IsChecked = false;
        _ready = true;
        UpdateClientHint();
    }

    /// <summary>
    /// Returns false when the control is not hosted in a Window, which callers treat the same as
    /// the operator declining.
    /// </summary>
    private async Task<bool> ConfirmLanBindAsync()
    {
        if (VisualRoot is not Window owner)
            return false;
        // The result is true only when the operator picks the enable button.
        return await ConfirmDialog.AskDiscardAsync(owner,
            I18n.T("radio.lanBind.title"),
            I18n.T("radio.lanBind.body"),
            I18n.T("radio.lanBind.cancel"),
            I18n.T("radio.lanBind.enable"));
    }

    /// <summary>
    /// The operator may override bind-all; one explicit warning per window,
    /// so Test/Apply after temporarily unchecking does not re-prompt.
    /// </summary>
    private async Task<bool> EnsureLanBindAllowedAsync()
    {
        if (BindAllBox.IsChecked != true)
            return true;
        if (_lanAcknowledged)
            return true;
        // Not acknowledged yet: verify through the same modal (reverts if cancelled).
        if (!await ConfirmLanBindAsync())
        {
            // Same guarded revert as in OnBindAllChanged; callers return at once, before saving.
            _ready = false;
            BindAllBox.IsChecked = false;
            _ready = true;
            UpdateClientHint();
            return false;
        }
        _lanAcknowledged = true;
        return true;
    }

    private async void OnTest(object? sender, RoutedEventArgs e)
    {
        if (!await EnsureLanBindAllowedAsync()) return;

        SaveTo(App.Services.Rig.Settings);
        // Recording the saved ports keeps the combo handlers from reopening again for the same
        // values.
        _appliedPort = App.Services.Rig.Settings.PortName;
        _appliedPttPort = App.Services.Rig.Settings.PttPortName;
        TestButton.IsEnabled = false; ApplyButton.IsEnabled = false;
        ProbeText.Foreground = _muted ?? Avalonia.Media.Brushes.Gray; ProbeText.Text = I18n.T("radio.talkingToRadio");
        try
        {
            // For this link the radio is reopened first, then probed on the same worker thread,
            // blocking on the async probe there rather than on the UI thread.
            if (App.Services.Rig.Settings.UsesScu)
            {
                // SCU Test uses the CI-V 0x19 probe (radio model), not serial Hamlib.
                var scuSummary = await Task.Run(() =>
                {
                    OpenSavedRadio();
                    return App.Services.TestRadioAsync().GetAwaiter().GetResult();
                });
                ProbeText.Text = scuSummary;
                // Success is judged only by the summary text starting with "CAT OK", compared
                // ordinally.
                ProbeText.Foreground = scuSummary.StartsWith("CAT OK", System.StringComparison.Ordinal) ? _ok : _danger;
                RefreshStatus(); return;
            }
            // This path probes the current connection without reopening it first.
            var probe = await Task.Run(() =>
            {
                return App.Services.Rig.TestConnection();
            });
            ProbeText.Text = probe.Summary;
            ProbeText.Foreground = probe.Ok ? _ok : _danger;
            RefreshStatus();
        }
        catch (System.Exception ex)
        {
            App.Services.Rig.Log.Write("test: {0}", ex.Message);
            // If the rig reports no status text, a generic not-responding message is shown so the
            // failure is never blank.
            ProbeText.Text = App.Services.Rig.Rig.StatusText;
            if (string.IsNullOrWhiteSpace(ProbeText.Text)) ProbeText.Text = RigParamSets.StatusTextI18n(RigStatus.NotResponding);
            ProbeText.Foreground = _danger;
        }
        finally { TestButton.IsEnabled = true; ApplyButton.IsEnabled = true; }
    }

    private async void OnApply(object? sender, RoutedEventArgs e)
    {
        if (!await EnsureLanBindAllowedAsync()) return;

        SaveTo(App.Services.Rig.Settings);
        _appliedPort = App.Services.Rig.Settings.PortName;
        _appliedPttPort = App.Services.Rig.Settings.PttPortName;
        ApplyButton.IsEnabled = false; TestButton.IsEnabled = false;
        try
        {
            await Task.Run(OpenSavedRadio);
            ProbeText.Foreground = _muted ?? Avalonia.Media.Brushes.Gray; ProbeText.Text = I18n.T("radio.settingsApplied");
            RefreshStatus();
        }
        catch (System.Exception ex)
        {
            App.Services.Rig.Log.Write("apply: {0}", ex.Message);
            // Same fallback as in OnTest when StatusText is empty.
            ProbeText.Text = App.Services.Rig.Rig.StatusText;
            if (string.IsNullOrWhiteSpace(ProbeText.Text)) ProbeText.Text = RigParamSets.StatusTextI18n(RigStatus.NotResponding);
            ProbeText.Foreground = _danger;
        }
        finally { ApplyButton.IsEnabled = true; TestButton.IsEnabled = true; }
    }

    /// <summary>Apply persisted rig settings off the UI thread (rigctld restart can take ~2s).</summary>
    private static void OpenSavedRadio()
    {
        // Settings are persisted before the reload.
        App.Services.SaveRig();
        App.Services.ReloadRadio();
    }

    private void OnAtrChanged(object? sender, RoutedEventArgs e)
    {
        // Visibility and the host default apply even while loading; only the save-and-start step
        // waits for _ready, so filling the form does not restart the listener.
        bool on = AtrBox.IsChecked == true;
        ApplyAtrVisibility(on);
        if (on && string.IsNullOrWhiteSpace(AtrHostBox.Text))
            AtrHostBox.Text = I18n.T("radio.atrHostPlaceholder");
        if (!_ready) return;
        // Save + start/stop UDP listener + manual probe, no confirmation.
        PushAtrLive();
    }

    /// <summary>
    /// "Setup" button next to the ATR-10 toggle: turn it on, reveal the fields,
    /// push the live UDP listener and open the Operations Desk that hosts its tiles.
    /// </summary>
    private void OnAtrOpen(object? sender, RoutedEventArgs e)
    {
        AtrBox.IsChecked = true;
        ApplyAtrVisibility(true);
        if (string.IsNullOrWhiteSpace(AtrHostBox.Text))
            AtrHostBox.Text = I18n.T("radio.atrHostPlaceholder");
        PushAtrLive();
        MainWindow.Current?.ShowOperationsDesk();
    }

    /// <summary>Leaving the ATR host field flushes host/port edits (no Save click).</summary>
    private void OnAtrHostLostFocus(object? sender, RoutedEventArgs e)
    {
        // Host edits are pushed only while the feature is enabled.
        if (AtrBox.IsChecked == true) PushAtrLive();
    }

    /// <summary>Persist, then start (enabled) or stop (disabled) the UDP listener and the manual probe.</summary>
    private void PushAtrLive()
    {
        // Order matters: form values go into settings, are saved, and only then is the tuner
        // applied.
        SaveTo(App.Services.Rig.Settings);
        App.Services.SaveRig();
        App.Services.ApplyAtrTuner();
    }

    private string TypedAtrHost()
    {
        var h = (AtrHostBox.Text ?? "").Trim();
        // An empty or whitespace host yields the placeholder text instead of "".
        return h.Length > 0 ? h : I18n.T("radio.atrHostPlaceholder");
    }

    private void ApplyAtrVisibility(bool on)
    {
        // Setup (ATR listener, UDP + manual probe) lives in the Devices window.
        if (AtrHostPanel != null) AtrHostPanel.IsVisible = false;
    }

    /// <summary>Select the Icom model combo item whose Tag is the rig's Hamlib key.</summary>
    private void SelectIcomModel(string key)
    {
        // Find maps the key to a known entry's key. If no combo item carries that tag, the
        // selection stays unchanged.
        key = IcomRadios.Find(key).Key;
        foreach (var item in IcomModelBox.Items)
            if (item is ComboBoxItem cbi && (cbi.Tag as string) == key) { IcomModelBox.SelectedItem = cbi; return; }
    }

    /// <summary>Open the Icom bridge website (http://host:50100/) from the Icom IP field.</summary>
    private void OnOpenIcomPanel(object? sender, RoutedEventArgs e)
    {
        // Only the host part of the endpoint is used; the URL uses its own fixed port. A blank
        // host opens nothing.
        var (host, _) = ScuLink.ParseEndpoint(IcomHostBox.Text ?? "", 50101);
        if (host.Length == 0) return;
        // UseShellExecute hands the URL to the system's default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = "http://" + host + ":50100/", UseShellExecute = true });
    }

    private void OnLinkChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ScuHostPanel == null || LinkBox == null) return; // InitializeComponent fires this before panels exist.
        ApplyLinkVisibility();
        if (ScuSelected) OfferScuRadio();
        // A default host is filled in only when the field is blank, so a typed host is never
        // overwritten.
        if (ScuSelected && string.IsNullOrWhiteSpace(ScuHostBox.Text)) ScuHostBox.Text = "192.168.78.137:50000";
        if (IcomSelected && string.IsNullOrWhiteSpace(IcomHostBox.Text)) IcomHostBox.Text = "192.168.78.214:50101";
    }

    /// <summary>
    /// Hides and disables link items whose module is switched off. The currently selected item
    /// stays visible and usable so an existing configuration still shows. Tags other than "scu" and
    /// "icom" are never hidden.
    /// </summary>
    private void RefreshLinkItems()
    {
        foreach (var item in LinkBox.Items)
        {
            if (item is not ComboBoxItem cbi) continue;
            bool moduleOff = (cbi.Tag as string) switch
            {
                "scu" => !App.Services.ScuModuleOn,
                "icom" => !App.Services.IcomModuleOn,
                _ => false
            };
            bool selected = LinkBox.SelectedItem == cbi;
            cbi.IsVisible = !moduleOff || selected;
            cbi.IsEnabled = !moduleOff || selected;
        }
    }

    /// <summary>Select the link-type item by tag ("scu"/"icom"/"sdr"/"direct") and show its host field.</summary>
    private void SelectLink(string link, string host)
    {
        // Matching is case-insensitive, and any unrecognised value, including null, falls back to
        // "direct".
        var tag = string.Equals(link, "scu", System.StringComparison.OrdinalIgnoreCase) ? "scu"
            : string.Equals(link, "icom", System.StringComparison.OrdinalIgnoreCase) ? "icom"
            : string.Equals(link, "sdr", System.StringComparison.OrdinalIgnoreCase) ? "sdr" : "direct";
        foreach (var item in LinkBox.Items)
            if (item is ComboBoxItem cbi && (cbi.Tag as string) == tag) { LinkBox.SelectedItem = cbi; break; }
        // Only the "scu" link takes its host here; null becomes "".
        if (tag == "scu") ScuHostBox.Text = host ?? "";
        // Refreshed after selecting, so the newly selected item is exempt from the module-off
        // hiding.
        RefreshLinkItems();
        ApplyLinkVisibility();
    }

    /// <summary>
    /// The per-panel null checks let this run before every named control exists.
    /// </summary>
    private void ApplyLinkVisibility()
    {
        // SCU DSP-109 and Icom IC-705 are remote (HOST-USB): surface ONLY the IP field.
        bool remote = RemoteSelected;
        ScuHostPanel.IsVisible = ScuSelected;
        if (IcomHostPanel != null) IcomHostPanel.IsVisible = IcomSelected;
        if (LocalRigPanel != null) LocalRigPanel.IsVisible = !IcomSelected && !SdrSelected;
        if (ModelPanel != null) ModelPanel.IsVisible = !IcomSelected && !SdrSelected;
        if (SdrPanel != null) SdrPanel.IsVisible = SdrSelected;
        if (DirectPortsPanel != null) DirectPortsPanel.IsVisible = !remote;
        if (NetCard != null) NetCard.IsVisible = !remote;
        if (SerialCard != null) SerialCard.IsVisible = !remote;
        if (TimingCard != null) TimingCard.IsVisible = !remote;
        if (HamlibVersionText != null) HamlibVersionText.IsVisible = !remote;
        if (StatusPill != null) StatusPill.IsVisible = !remote;
        if (TestButton != null) TestButton.IsVisible = !remote;
        if (ProbeText != null) ProbeText.IsVisible = !remote;
        HeaderSubtitle.Text = ScuSelected ? I18n.T("radio.subtitleScu")
            : IcomSelected ? I18n.T("radio.subtitleIcom")
            : SdrSelected ? I18n.T("radio.subtitleSdr") : I18n.T("radio.subtitle");
        UpdateScopeUi();
        // Tell the main window so it collapses to CONNECT-only (like CW).
        ScuModeChanged?.Invoke(remote);
    }

    /// <summary>
    /// Choosing the SCU link defaults the rig to a Yaesu model so the Hamlib
    /// combo doesn't silently sit on another make. No-op once the model is already Yaesu.
    /// </summary>
    private void OfferScuRadio()
    {
        // Does nothing unless that link is selected and both the model and filter controls exist.
        if (!ScuSelected || ModelBox == null || FilterBox == null) return;
        // A real model (Id above 0, which excludes NoneModel) from the target make is kept as is.
        if (ModelBox.SelectedItem is HamlibModel current && current.Id > 0
            && current.Manufacturer.Contains("Yaesu", System.StringComparison.OrdinalIgnoreCase)) return;
        // The filter text is set only when it differs, avoiding a needless refilter.
        if (!string.Equals(FilterBox.Text, "Yaesu", System.StringComparison.OrdinalIgnoreCase))
            FilterBox.Text = "Yaesu";
        var ft891 = App.Services.RigFactory.Models.FirstOrDefault(m => m.Id == 1049);
        // If the factory has no model with that Id, the selection is left alone.
        if (ft891 != null) RefillModels(ft891);
    }

    private void SelectPtt(string? value)
    {
        // "VOX" is matched case-insensitively and kept verbatim. For example, " vox " becomes
        // "VOX", while other values go through NormalizePtt.
        var p = (value?.Trim() ?? "").Equals("VOX", System.StringComparison.OrdinalIgnoreCase)
            ? "VOX" : RigctldArgs.NormalizePtt(value);
        // Anything outside PttTypes falls back to "RIG".
        PttBox.SelectedItem = PttTypes.Contains(p) ? p : "RIG";
        UpdatePttHint();
    }

    /// <summary>Tell the operator when VOX key-up / RTS are mandatory for the radio or interface.</summary>
    private void UpdatePttHint()
    {
        // Null checks let this run while the controls are still being created.
        if (PttHint == null) return;
        var m = ModelBox?.SelectedItem as HamlibModel;
        var ptt = PttBox?.SelectedItem as string ?? "RIG";
        // Checks run in order and the first match wins: VOX, then the model-specific RIG case,
        // then radios without CAT PTT, then one further model. Otherwise the hint is cleared.
        if (ptt == "VOX") { PttHint.Text = I18n.T("radio.pttVox"); return; }
        if (m?.Id == 2014 && ptt == "RIG")
        {
            PttHint.Text = I18n.T("radio.pttTs2000");
            return;
        }
        if (m != null && RadioManuals.NoCatPtt(m.Id))
        {
            PttHint.Text = I18n.T("radio.pttNoCat");
            return;
        }
        if (m?.Id == 1036)
        {
            PttHint.Text = I18n.T("radio.pttFt891");
            return;
        }
        PttHint.Text = "";
    }

    private void CacheBrushes()
    {
        // The ??= assignments resolve each brush once, with a fixed colour when the theme lacks
        // the resource. The handlers read _ok and _danger without a fallback, so they rely on this
        // having run first.
        _accent ??= App.Current?.FindResource("AccentBrush") as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.Cyan;
        _ok ??= App.Current?.FindResource("OkBrush") as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.Lime;
        _warn ??= App.Current?.FindResource("WarnBrush") as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.Gold;
        _danger ??= App.Current?.FindResource("DangerBrush") as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.Red;
        _muted ??= App.Current?.FindResource("MutedBrush") as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.Gray;
    }

    /// <summary>
    /// Returns the first space-separated token as a number, hex when prefixed with 0x. For example,
    /// "0x94 rest" gives 148 and "148 rest" gives 148. Blank or unparsable input gives 0.
    /// </summary>
    private static int ParseCiv(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // The whitespace check above guarantees at least one token, so index 0 exists.
        var head = text.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)[0];
        try
        {
            if (head.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
                return System.Convert.ToInt32(head[2..], 16);
            return int.Parse(head, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Id 0 marks "no model". OfferScuRadio's Id check treats it as unset.
    /// </summary>
    private static readonly HamlibModel NoneModel = new() { Id = 0, Manufacturer = "", Model = "NONE" };
    /// <summary>
    /// The only values SelectPtt will put in the PTT combo.
    /// </summary>
    private static readonly string[] PttTypes = { "RIG", "RTS", "DTR", "VOX", "NONE" };
}
