/*
 * Backs the settings page: it reads the form controls into a setup JSON object for
 * App.Services.ApplySetup, refills combo boxes from saved JSON or from local device lists, and
 * tracks unsaved edits. Text boxes, check boxes and combo boxes feed MarkDirty once WireDirty has
 * subscribed them, and the _suppressDirty and _linkLock flags silence it. The ham log and QRZ test
 * buttons and the support export all disable their button, show progress text, and re-enable the
 * button in a finally block. Tab changes switch the radio setup window on or off and hide the
 * audio card in SCU mode.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using HamCommandCenter.Core;

namespace HamCommandCenter.App.Views;

public partial class SettingsPage : UserControl
{
    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Identity validity is captured before saving so that SetupSaveFlow can compare the before
        // and after states to decide whether to leave settings.
        var hadIdentity = App.Services.Identity.Valid;
        // PersistSetup returns null or empty on success and error text otherwise.
        var err = PersistSetup(true);
        if (string.IsNullOrEmpty(err))
        {
            // IsDirty is cleared only on success, so edits that ApplySetup rejects stay flagged as
            // unsaved.
            IsDirty = false;
            SetMsg(I18n.T("setup.saved"), false);
            var leave = SetupSaveFlow.LeaveSettingsAfterSave(hadIdentity, App.Services.Identity.Valid);
            MainWindow.Current?.AfterNativeSetup(leave);
        }
        else SetMsg(err, true);
        await Task.CompletedTask;
    }

    public void Leave()
    {
        // Find may return null when the radio window is not present, so the call is conditional.
        Find<RadioSetupWindow>("RadioSetup")?.Deactivate();
    }

    private void SetupTabs_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so nested selectors such as combo boxes
        // inside a tab also raise it here. Only events from the tab control itself are handled.
        if (!ReferenceEquals(e.Source, sender)) return;
        SyncRadio();
    }

    /// <summary>
    /// The radio window is active only while TabRadio is selected. ScuModeChanged is subscribed
    /// once, guarded by _scuWired, so repeated tab changes do not stack handlers. ApplyScuUi then
    /// runs directly so the audio card matches the current selection without waiting for an event.
    /// </summary>
    private void SyncRadio()
    {
        var win = Find<RadioSetupWindow>("RadioSetup");
        if (win == null) return;
        var tabs = Find<TabControl>("SetupTabs");
        var item = tabs?.SelectedItem as TabItem;
        if (item != null && item.Name == "TabRadio") win.Activate();
        else win.Deactivate();
        if (!_scuWired)
        {
            _scuWired = true;
            win.ScuModeChanged += ApplyScuUi;
        }
        ApplyScuUi(win.RemoteSelected);
    }

    private void ApplyScuUi(bool scu)
    {
        var audioCard = Find<Border>("AudioCard");
        // In SCU (remote) mode the audio card is hidden, and it is shown otherwise.
        if (audioCard != null) audioCard.IsVisible = !scu;
    }

    private void HamSetup_Click(object? sender, RoutedEventArgs e)
    {
        // The error string from PersistSetup is discarded here, so the ham log setup opens whether
        // or not the save was accepted.
        PersistSetup(false);
        MainWindow.Current?.OpenHamLogSetup(null);
    }

    private string CurrentHamUrl()
    {
        // Local mode uses the loopback URL the console's own daemon answers on. In remote mode a
        // usable host takes precedence over a typed URL, and a loopback URL is treated as unset.
        if (!StationLink.IsRemote(Tagged("HamModeBox", "local")))
            return HamLogHost.Shared.Url.Length > 0 ? HamLogHost.Shared.Url : "http://127.0.0.1:8000";
        var host = Get("HamHostBox");
        if (StationLink.IsUsableHost(host)) return StationLink.SentinelUrl(host);
        var url = Get("HamUrlBox");
        if (!string.IsNullOrWhiteSpace(url) && !HamLogHost.IsLoopback(url)) return url.Trim().TrimEnd('/');
        return "http://127.0.0.1:8000";
    }

    private void RefreshHamWebLink()
    {
        SetBlock("HamWebUrlText", CurrentHamUrl());
    }

    /// <summary>
    /// Uses the same URL resolution as saving, so the test checks the same endpoint that would be
    /// stored. An empty result from the service means success; any other text is the failure
    /// reason.
    /// </summary>
    private async void HamTest_Click(object? sender, RoutedEventArgs e)
    {
        var status = Find<TextBlock>("HamLogStatusText");
        var btn = Find<Button>("HamTestButton");
        if (btn != null) btn.IsEnabled = false;
        if (status != null)
        {
            status.Text = I18n.T("setup.ham.testing");
            // A theme brush is used when the resource exists, and a fixed colour otherwise.
            status.Foreground = (IBrush)(Avalonia.Application.Current?.FindResource("MutedBrush") ?? Brushes.Gray);
        }
        try
        {
            // The credentials are serialized and then parsed back so the service receives a
            // JsonElement shaped like the setup payload.
            var cred = JsonSerializer.Serialize(new
            {
                url = CurrentHamUrl(),
                user = Get("HamUserBox"),
                pass = Find<TextBox>("HamPassBox")?.Text ?? "",
            }, CockpitService.JsonOptions);
            // The document must outlive the await because RootElement reads from it. `using var`
            // disposes it only when the try block ends.
            using var doc = JsonDocument.Parse(cred);
            var res = await App.Services.TestHamLogFromSetupAsync(doc.RootElement);
            if (status != null)
            {
                var ok = string.IsNullOrEmpty(res);
                // Failure text is passed through SanitizePeerStatus before it is displayed.
                status.Text = ok ? I18n.T("setup.ham.testOk") : HamLogClient.SanitizePeerStatus(res);
                status.Foreground = (IBrush)(Avalonia.Application.Current?.FindResource(ok ? "OkBrush" : "DangerBrush") ?? (ok ? Brushes.LimeGreen : Brushes.IndianRed));
            }
        }
        catch (Exception ex)
        {
            if (status != null)
            {
                status.Text = I18n.T("setup.error", ex.Message);
                status.Foreground = (IBrush)(Avalonia.Application.Current?.FindResource("DangerBrush") ?? Brushes.IndianRed);
            }
        }
        finally
        {
            if (btn != null) btn.IsEnabled = true;
        }
    }

    private async void ValidateQrz_Click(object? sender, RoutedEventArgs e)
    {
        var btn = Find<Button>("ValidateQrzButton");
        var status = Find<TextBlock>("QrzValidateStatus");
        if (btn != null) btn.IsEnabled = false;
        if (status != null)
        {
            status.Text = I18n.T("setup.qrz.checking");
            status.Foreground = (IBrush)(Avalonia.Application.Current?.FindResource("MutedBrush") ?? Brushes.Gray);
        }
        try
        {
            // The password is read untrimmed, while the user name is trimmed by Get.
            var res = await App.Services.ValidateQrzAsync(Get("QrzUserBox"), Find<TextBox>("QrzPassBox")?.Text ?? "");
            if (status != null)
            {
                status.Text = res.Message;
                status.Foreground = (IBrush)(Avalonia.Application.Current?.FindResource(res.Ok ? "OkBrush" : "DangerBrush")
                    ?? (res.Ok ? Brushes.LimeGreen : Brushes.IndianRed));
            }
        }
        catch (Exception ex)
        {
            if (status != null)
            {
                status.Text = I18n.T("setup.error", ex.Message);
                status.Foreground = (IBrush)(Avalonia.Application.Current?.FindResource("DangerBrush") ?? Brushes.IndianRed);
            }
        }
        finally
        {
            if (btn != null) btn.IsEnabled = true;
        }
    }

    private async void ExportLog_Click(object? sender, RoutedEventArgs e)
    {
        var msg = Find<TextBlock>("ExportLogMsg");
        var button = Find<Button>("ExportLogButton");
        if (button != null) button.IsEnabled = false;
        if (msg != null) msg.Text = I18n.T("setup.support.working");
        try
        {
            // The bundle is built on the thread pool so the UI stays responsive. The continuation
            // resumes on the UI context before touching msg.
            var path = await Task.Run(() => App.Services.ExportSupportBundle());
            if (msg != null) msg.Text = I18n.T("setup.support.done", path);
        }
        catch (Exception ex)
        {
            if (msg != null) msg.Text = I18n.T("setup.support.fail", ex.Message);
        }
        finally
        {
            if (button != null) button.IsEnabled = true;
        }
    }

    private void OpenDataRoot_Click(object? sender, RoutedEventArgs e)
    {
        var root = AppInfo.DataRoot();
        try
        {
            // Shell execute hands the folder to the operating system's default handler. If this
            // throws for any reason, AppInfo.TryOpenFile is tried instead.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = root, UseShellExecute = true });
        }
        catch
        {
            AppInfo.TryOpenFile(root);
        }
    }

    /// <summary>
    /// Every field is gathered from the form: text is trimmed through Get, numbers go through
    /// ParseInt, and combo choices come through Tagged with defaults. The result is serialized with
    /// CockpitService.JsonOptions and parsed back into the JsonElement that ApplySetup consumes.
    /// The return value is ApplySetup's error text, or null or empty on success.
    /// </summary>
    private string? PersistSetup(bool writeRobotFlags)
    {
        var call = Get("CallBox");
        var name = Get("NameBox");
        var grid = Get("GridBox");
        var alt = Get("AltBox");
        // mode is fixed to "local" here; only hamMode comes from the form.
        var mode = "local";
        var hamMode = Tagged("HamModeBox", "local");
        var host = Get("CatHostBox");
        var win = Find<RadioSetupWindow>("RadioSetup");
        // The listen port comes from the radio window when it exists, and otherwise from the rig
        // settings.
        var port = win?.ListenPort ?? App.Services.Rig.Settings.ResolvedListenPort();
        var dxcHost = Get("DxcHostBox");
        // ParseInt yields 0 for empty or non-numeric text, so "7300a" becomes port 0.
        var dxcPort = ParseInt(Get("DxcPortBox"));
        var rbnHost = Get("RbnHostBox");
        var rbnPort = ParseInt(Get("RbnPortBox"));
        var hamUrl = CurrentHamUrl();
        var hamHost = Get("HamHostBox");
        var hamUser = Get("HamUserBox");
        var hamPass = Find<TextBox>("HamPassBox")?.Text ?? "";
        var qrzUser = Get("QrzUserBox");
        var qrzPass = Find<TextBox>("QrzPassBox")?.Text ?? "";
        var ft8AudioIn = Tagged("Ft8AudioInBox", "");
        var ft8AudioOut = Tagged("Ft8AudioOutBox", "");
        // `!= false` treats an indeterminate (null) check state as sharing enabled. The `== true`
        // checks below treat null as off.
        var pskShare = Find<CheckBox>("PskShareBox")?.IsChecked != false;
        var pskMinutes = ParseInt(Tagged("PskAgeBox", "15"));
        var power = Get("PowerBox");
        // With no tagged selection, the current I18n preference is kept.
        var lang = Tagged("LangBox", I18n.Preference);
        var deskTier = Tagged("DeskTierBox", "auto");
        var deskSat = Find<CheckBox>("DeskSatBox")?.IsChecked == true;
        var expBands = Find<CheckBox>("ExpBandsBox")?.IsChecked == true;
        var sixM = Find<CheckBox>("SixMetersBox")?.IsChecked == true;
        var json = JsonSerializer.Serialize(new
        {
            call, name, grid, alt, mode, hamMode, host, port, dxcHost, dxcPort, rbnHost, rbnPort,
            hamUrl, hamHost, hamUser, hamPass, qrzUser, qrzPass, ft8AudioIn, ft8AudioOut, pskShare, pskMinutes, power, lang, deskTier,
            deskSat, expBands, sixM,
        }, CockpitService.JsonOptions);
        using var doc = JsonDocument.Parse(json);
        return App.Services.ApplySetup(doc.RootElement);
    }

    private void WireDirty()
    {
        // The guard keeps the change handlers from being attached twice when the page is shown
        // again.
        if (_dirtyWired) return;
        _dirtyWired = true;
        foreach (var name in new[] { "CallBox", "NameBox", "GridBox", "AltBox", "CatHostBox", "CatPortBox",
                     "DxcHostBox", "DxcPortBox", "RbnHostBox", "RbnPortBox", "HamHostBox", "HamUrlBox", "HamUserBox", "HamPassBox",
                     "QrzUserBox", "QrzPassBox", "PowerBox" })
        {
            var tb = Find<TextBox>(name);
            if (tb != null) tb.TextChanged += (_, _) => MarkDirty();
        }
        foreach (var name in new[] { "PskShareBox", "DeskSatBox", "ExpBandsBox", "SixMetersBox" })
        {
            var cb = Find<CheckBox>(name);
            if (cb != null) cb.IsCheckedChanged += (_, _) => MarkDirty();
        }
        foreach (var name in new[] { "Ft8AudioInBox", "Ft8AudioOutBox", "DeskTierBox", "PskAgeBox" })
        {
            var cb = Find<ComboBox>(name);
            if (cb != null) cb.SelectionChanged += (_, _) => MarkDirty();
        }
    }

    private void FillPsk(JsonElement psk)
    {
        var obj = psk.ValueKind == JsonValueKind.Object;
        var share = Find<CheckBox>("PskShareBox");
        if (share != null)
            share.IsChecked = !obj || !psk.TryGetProperty("share", out var p) || p.ValueKind != JsonValueKind.False;
        var age = obj ? Str(psk, "age") : "";
        // Only 30 or 60 survive; any other age, such as 45 or a missing value, selects 15. Str
        // turns a numeric 30 into "30" so the match still works.
        SelectTagged("PskAgeBox", age is "30" or "60" ? age : "15");
    }

    private void FillAudioBoxes(JsonElement audio)
    {
        var savedIn = audio.ValueKind == JsonValueKind.Object ? Str(audio, "input") : "";
        var savedOut = audio.ValueKind == JsonValueKind.Object ? Str(audio, "output") : "";
        FillDeviceBox("Ft8AudioInBox", audio, "inputs", savedIn, Ft8AudioDevices.Capture());
        FillDeviceBox("Ft8AudioOutBox", audio, "outputs", savedOut, Ft8AudioDevices.Playback());
    }

    /// <summary>
    /// Device lists from the saved JSON take priority. The local capture or playback enumeration is
    /// used only when that list is missing or empty. When both are empty, a single default entry
    /// with an empty tag is added so the box always has a selectable item.
    /// </summary>
    private void FillDeviceBox(string name, JsonElement audio, string listName, string selected,
        IReadOnlyList<Ft8AudioDevice> fallback)
    {
        var box = Find<ComboBox>(name);
        if (box == null) return;
        box.Items.Clear();
        var native = false;
        if (audio.ValueKind == JsonValueKind.Object && audio.TryGetProperty(listName, out var list)
            && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                // The flag is set inside the loop, so an empty array still falls through to the
                // fallback list.
                native = true;
                var key = Str(item, "key");
                var label = Str(item, "name");
                // Devices with a blank name get the localized default label but keep their key as
                // the tag.
                if (label.Length == 0) label = I18n.T("setup.ft8.audioDefault");
                box.Items.Add(new ComboBoxItem { Content = label, Tag = key });
            }
        }
        if (!native)
        {
            foreach (var d in fallback)
            {
                var label = string.IsNullOrWhiteSpace(d.Name) ? I18n.T("setup.ft8.audioDefault") : d.Name;
                box.Items.Add(new ComboBoxItem { Content = label, Tag = d.Key });
            }
        }
        if (box.Items.Count == 0)
            box.Items.Add(new ComboBoxItem { Content = I18n.T("setup.ft8.audioDefault"), Tag = "" });
        SelectTagged(name, selected);
    }

    private void MarkDirty()
    {
        // Programmatic refills run with these flags set, so loading values does not mark the page
        // dirty.
        if (_suppressDirty || _linkLock) return;
        IsDirty = true;
        // Host or URL edits change the resolved ham URL, so the displayed link is refreshed on
        // every edit.
        RefreshHamWebLink();
    }

    private void Set(string name, string value)
    {
        var box = Find<TextBox>(name);
        if (box != null) box.Text = value;
    }

    private void SetBlock(string name, string value)
    {
        var block = Find<TextBlock>(name);
        if (block != null) block.Text = value;
    }

    private string Get(string name)
    {
        return Find<TextBox>(name)?.Text?.Trim() ?? "";
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first value that is not blank, trimmed: ("", " K1 ", "X") gives "K1".
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return "";
    }

    private void SelectTagged(string boxName, string tag)
    {
        var box = Find<ComboBox>(boxName);
        if (box == null) return;
        for (var i = 0; i < box.Items.Count; i++)
        {
            if (box.Items[i] is not ComboBoxItem item) continue;
            // Tags are compared case-insensitively. Items that are not ComboBoxItem are skipped,
            // and with no match the first item is selected.
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedIndex = i;
                return;
            }
        }
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Lists the directory nodes with "host:port" tags and selects the one whose host
    /// (case-insensitive) and port both match. An unknown endpoint such as dx.local:7300 is added
    /// as its own entry, provided the host is not blank and the port is above 0. Otherwise nothing
    /// is selected.
    /// </summary>
    private void FillClusterNodeBox(string host, int port)
    {
        var box = Find<ComboBox>("ClusterNodeBox");
        if (box == null) return;
        box.Items.Clear();
        ComboBoxItem? match = null;
        foreach (var node in ClusterDirectory.Nodes)
        {
            var item = new ComboBoxItem { Content = node.Label, Tag = $"{node.Host}:{node.Port}" };
            box.Items.Add(item);
            if (node.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && node.Port == port) match = item;
        }
        if (match == null && !string.IsNullOrWhiteSpace(host) && port > 0)
        {
            var item = new ComboBoxItem { Content = $"{host}:{port}", Tag = $"{host}:{port}" };
            match = item;
            box.Items.Add(item);
        }
        box.SelectedItem = match;
    }

    private void ClusterNode_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selections made while dirty tracking is suppressed or before UiReady are ignored. This
        // stops programmatic filling from overwriting the fields or calling SelectCluster.
        if (_suppressDirty || !UiReady) return;
        var box = Find<ComboBox>("ClusterNodeBox");
        if (box?.SelectedItem is not ComboBoxItem item) return;
        if (!ClusterDirectory.TryParseEndpoint(item.Tag as string, out var host, out var port)) return;
        Set("DxcHostBox", host);
        Set("DxcPortBox", port.ToString());
        // The cluster is switched immediately, before the page is saved.
        App.Services.SelectCluster(host, port);
        MarkDirty();
    }

    private string Tagged(string boxName, string fallback)
    {
        var box = Find<ComboBox>(boxName);
        // An empty or non-string tag yields the fallback. This is how the default audio entry's ""
        // tag maps to the caller's default.
        if (box?.SelectedItem is ComboBoxItem item && item.Tag is string tag && tag.Length > 0) return tag;
        return fallback;
    }

    private static int ParseInt(string text)
    {
        return int.TryParse(text, out var n) ? n : 0;
    }

    private static string Str(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return "";
        // Numbers become their text, so 30 becomes "30", and a missing property gives "".
        // GetString throws for kinds other than string or null, for example a boolean.
        return v.ValueKind == JsonValueKind.Number ? v.ToString() : v.GetString() ?? "";
    }

    private void SetMsg(string text, bool error)
    {
        IBrush brush = error
            ? (IBrush)(Avalonia.Application.Current?.FindResource("DangerBrush") ?? Brushes.IndianRed)
            : (IBrush)(Avalonia.Application.Current?.FindResource("OkBrush") ?? Brushes.LimeGreen);
        // Both the top and bottom message blocks get the same text and colour, so the result is
        // visible at either end of the page.
        foreach (var name in new[] { "SaveMsg", "SaveMsgBottom" })
        {
            var block = Find<TextBlock>(name);
            if (block == null) continue;
            block.Text = text;
            block.Foreground = brush;
        }
    }

    private void ApplyModulesI18n()
    {
        void Txt(string name, string key)
        {
            var b = Find<TextBlock>(name);
            if (b != null)
                b.Text = I18n.T(key);
        }
        Txt("ModulesHeader", "setup.mod.header");
        Txt("ModulesHint", "setup.mod.hint");
        // The module list is rebuilt after the headers are updated.
        PaintModules();
    }

    private void PaintModules()
    {
        var list = Find<StackPanel>("ModulesList");
        if (list == null) return;
        // The list is cleared and rebuilt from the catalog. Each entry adds its line, followed by
        // its settings control when ModuleSettings returns one.
        list.Children.Clear();
        foreach (var e in App.Services.ModuleCatalog())
        {
            list.Children.Add(ModuleLine(e));
            var settings = ModuleSettings(e);
            if (settings != null) list.Children.Add(settings);
        }
    }
}
