/*
 * Code behind the radio setup form, which fills its controls from Hamlib model data and serial
 * port lists and writes them back into a RigSettings object. Choosing a model loads that model's
 * Hamlib serial defaults on a worker task and copies them into the form. Serial port lists are
 * also built off the UI thread and applied through Dispatcher posts. The counters _defaultsSeq and
 * _portFill let only the newest request touch the form. The shared _ready flag is cleared while
 * the code sets controls itself, so change handlers ignore those changes, and _fillingPorts stays
 * set while a port refill is pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Radio;

namespace HamCommandCenter.App.Views;

public partial class RadioSetupWindow : UserControl
{
    /// <summary>
    /// The scope note appears only for a local (non-remote) connection whose normalized model name
    /// RigScopeProfile reports as sending scope data over USB.
    /// </summary>
    private void UpdateScopeUi()
    {
        var id = RigScopeProfile.Normalize((ModelBox?.SelectedItem as HamlibModel)?.DisplayName);
        var note = this.FindControl<TextBlock>("ScopeNote");
        if (note != null)
            note.IsVisible = !RemoteSelected && RigScopeProfile.ScopeOverUsb(id);
    }

    /// <summary>
    /// An unchecked or indeterminate PanOnBox hides the panel, because only an explicit true
    /// counts.
    /// </summary>
    private void ApplyPanVisibility()
    {
        var panel = this.FindControl<StackPanel>("PanPanel");
        if (panel != null)
            panel.IsVisible = this.FindControl<CheckBox>("PanOnBox")?.IsChecked == true;
    }

    /// <summary>
    /// Writes the form into settings, but the audio devices and the both-modes flag go straight to
    /// App.Services instead of into the settings object.
    /// </summary>
    private void SaveTo(RigSettings settings)
    {
        settings.PanOn = this.FindControl<CheckBox>("PanOnBox")?.IsChecked == true;
        settings.PanIfHz = RigSettings.ParseIfHz(this.FindControl<TextBox>("PanIfBox")?.Text);
        // Here the test is "!= false", so an indeterminate (null) state counts as inverted, unlike
        // the other checkboxes, which need an explicit true.
        settings.PanInverted = this.FindControl<CheckBox>("PanInvertedBox")?.IsChecked != false;
        // An empty box counts as 0, and the index is clamped to 0..9, so 12 is saved as 9.
        settings.PanSdrIndex = (int)Math.Clamp(this.FindControl<NumericUpDown>("PanSdrIndexBox")?.Value ?? 0, 0, 9);
        // Audio devices are applied only for local connections, and each selected item's Tag
        // carries the device identifier (null when nothing is selected).
        if (!RemoteSelected)
            App.Services.SetRadioAudioDevices(
                (this.FindControl<ComboBox>("RadioAudioInBox")?.SelectedItem as ComboBoxItem)?.Tag as string,
                (this.FindControl<ComboBox>("RadioAudioOutBox")?.SelectedItem as ComboBoxItem)?.Tag as string);
        // The rig identity comes from the chosen Icom entry, or from a Hamlib model with a
        // positive Id, or else becomes model 0 named "NONE".
        if (IcomSelected)
        {
            var ic = HamCommandCenter.Core.Radio.IcomRadios.Find((IcomModelBox.SelectedItem as ComboBoxItem)?.Tag as string);
            settings.IcomModel = ic.Key;
            settings.HamlibModelId = ic.HamlibId;
            settings.RigTypeName = ic.Name;
        }
        else if ((ModelBox.SelectedItem as HamlibModel) is { Id: > 0 } model)
        {
            settings.HamlibModelId = model.Id;
            settings.RigTypeName = model.DisplayName;
        }
        else
        {
            settings.HamlibModelId = 0;
            settings.RigTypeName = "NONE";
        }

        settings.BindAllInterfaces = BindAllBox.IsChecked == true;
        // The bind-all checkbox decides the listen address: every interface, or loopback only.
        settings.ListenAddress = settings.BindAllInterfaces ? "0.0.0.0" : "127.0.0.1";

        // Without a named port selection, the previously saved PortName and Port are left
        // unchanged.
        if (PortBox.SelectedItem is SerialPortInfo cat && !string.IsNullOrWhiteSpace(cat.Name))
        {
            settings.PortName = cat.Name;
            settings.Port = SerialPorts.ExtractComNumber(cat.Name);
        }

        // A PTT port is stored only while its panel is visible, and the blank "same port" entry
        // has an empty Name, so it saves null.
        if (PttPortPanel.IsVisible)
        {
            var ptt = PttPortBox.SelectedItem as SerialPortInfo;
            settings.PttPortName = string.IsNullOrWhiteSpace(ptt?.Name) ? null : ptt!.Name;
        }
        else
            settings.PttPortName = null;

        // Math.Max turns the -1 of an empty selection into index 0.
        settings.BaudRateIndex = Math.Max(0, BaudBox.SelectedIndex);
        settings.DataBitsIndex = Math.Max(0, DataBox.SelectedIndex);
        settings.ParityIndex = Math.Max(0, ParityBox.SelectedIndex);
        settings.StopBitsIndex = Math.Max(0, StopBox.SelectedIndex);
        settings.RtsMode = Math.Max(0, RtsBox.SelectedIndex);
        settings.DtrMode = Math.Max(0, DtrBox.SelectedIndex);
        settings.PttType = PttBox.SelectedItem as string ?? "RIG";
        settings.CivAddress = ParseCiv(CivBox.Text);
        settings.AutoPowerOn = AutoPowerBox.IsChecked == true;
        // These literals are used only when a NumericUpDown holds no value.
        settings.PollMs = (int)(PollBox.Value ?? 500);
        settings.TimeoutMs = (int)(TimeoutBox.Value ?? 4000);
        settings.Retry = (int)(RetryBox.Value ?? 0);
        settings.WriteDelayMs = (int)(WriteDelayBox.Value ?? 0);
        settings.PostWriteDelayMs = (int)(PostWriteBox.Value ?? 0);
        settings.DigiCat = SelectedDigiCat();
        var linkItem = LinkBox.SelectedItem as ComboBoxItem;
        var linkTag = linkItem?.Tag as string;
        // Any tag other than the three known links, including a missing one, saves "direct".
        settings.Link = linkTag is "scu" or "icom" or "sdr" ? linkTag! : "direct";
        settings.SdrIndex = (int)Math.Clamp(SdrIndexBox.Value ?? 0, 0, 9);
        settings.SdrPpm = (int)Math.Clamp(SdrPpmBox.Value ?? 0, -200, 200);
        settings.SdrBiasT = SdrBiasTBox.IsChecked == true;
        var sh = (ScuHostBox.Text ?? "").Trim();
        // Parsing falls back to the previously saved ScuPort when it is positive, else 8765.
        // ScuHost keeps the raw trimmed text, while ScuPort takes the parsed port.
        var (h, p) = ScuLink.ParseEndpoint(sh, settings.ScuPort > 0 ? settings.ScuPort : 8765);
        settings.ScuHost = sh;
        settings.ScuPort = p;
        // For the scu link, a text that yields no host clears ScuHost.
        if (h.Length == 0 && settings.Link == "scu")
            settings.ScuHost = "";
        settings.ScuUser = (ScuUserBox.Text ?? "").Trim();
        settings.ScuPass = ScuPassBox.Text ?? "";
        var ih = (IcomHostBox.Text ?? "").Trim();
        var (ih2, ip) = ScuLink.ParseEndpoint(ih, 50101);
        settings.IcomHost = ih;
        // A non-positive parsed port falls back to 50101.
        settings.IcomPort = ip > 0 ? ip : 50101;
        if (ih2.Length == 0 && settings.Link == "icom")
            settings.IcomHost = "";
        settings.IcomUser = (IcomUserBox.Text ?? "").Trim();
        settings.IcomPass = IcomPassBox.Text ?? "";
        settings.ListenPort = ListenPort;
        App.Services.Rig.SetBothModes = BothModesBox.IsChecked == true;
    }

    /// <summary>
    /// NoneModel always comes first, followed by catalog models matching the filter. A kept model
    /// that the filter excludes is inserted at index 1, so typing in the filter does not drop the
    /// current selection.
    /// </summary>
    private void RefillModels(HamlibModel? keep)
    {
        string filter = FilterBox.Text?.Trim() ?? "";
        var items = new List<HamlibModel> { NoneModel };
        foreach (var m in App.Services.RigFactory.Models)
            if (filter.Length == 0 || HamlibCatalog.MatchesFilter(m, filter))
                items.Add(m);
        if (keep is { Id: > 0 } && items.All(m => m.Id != keep.Id))
            items.Insert(1, keep);
        ModelBox.ItemsSource = items;
        if (keep is { Id: > 0 })
            ModelBox.SelectedItem = items.FirstOrDefault(m => m.Id == keep.Id) ?? NoneModel;
        else
            ModelBox.SelectedIndex = 0;
        // Shows matches without NoneModel against the catalog size, for example "12 / 300", or a
        // loading text until the catalog is ready.
        int total = App.Services.RigFactory.Models.Count;
        ModelCountText.Text = App.Services.RigFactory.CatalogReady
            ? $"{items.Count - 1} / {total}"
            : I18n.T("radio.modelCountLoading");
    }

    private void RefreshStatus()
    {
        // Brushes are cached first because the pill colours below read the cached fields.
        CacheBrushes();
        var rig = App.Services.Rig.Rig;
        var install = App.Services.RigFactory.Install;
        HamlibVersionText.Text = install == null
            ? I18n.T("radio.hamlibNotFound")
            : I18n.T("radio.hamlibVersion", install.Version);
        StatusPillText.Text = rig.Status switch
        {
            RigStatus.Online => I18n.T("radio.pill.online"),
            RigStatus.PortBusy => I18n.T("radio.pill.portBusy"),
            RigStatus.NotResponding => I18n.T("radio.pill.notResponding"),
            RigStatus.Disabled => I18n.T("radio.pill.disabled"),
            _ => I18n.T("radio.pill.standby"),
        };
        var pillColor = rig.Status switch
        {
            RigStatus.Online => _ok,
            RigStatus.PortBusy => _danger,
            RigStatus.NotResponding => _warn,
            RigStatus.Disabled => _accent,
            _ => _muted,
        };
        StatusPillText.Foreground = pillColor;
        StatusPill.BorderBrush = pillColor;
        // The colour string is passed to Color.Parse as written.
        StatusPill.Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#14000000"));
        // ProbeText is replaced only while it is empty or still the default text, so a defaults
        // summary or port message shown earlier survives.
        if (string.IsNullOrWhiteSpace(ProbeText.Text) || ProbeText.Text == I18n.T("radio.probeDefault"))
            ProbeText.Text = string.IsNullOrWhiteSpace(rig.StatusText) ? I18n.T("radio.probeDefault") : rig.StatusText;
        UpdateClientHint();
    }

    /// <summary>
    /// Parsed with the invariant culture, and zero, negative or unreadable text falls back to the
    /// port resolved from the saved settings.
    /// </summary>
    public int ListenPort => int.TryParse(ListenPortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lp) && lp > 0 ? lp : App.Services.Rig.Settings.ResolvedListenPort();

    private void OnListenPortChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_ready)
            return;
        UpdateClientHint();
    }

    private void UpdateClientHint()
    {
        // Text that is unreadable or not positive makes the hint use 4532.
        if (!int.TryParse(ListenPortBox.Text, out var lp) || lp <= 0)
            lp = 4532;
        try
        {
            ClientHint.Text = NetworkListen.FormatClientHint(lp, BindAllBox.IsChecked == true);
        }
        catch
        {
            // If formatting throws, bind-all mode gets a hint built from an explicit loopback-only
            // endpoint list, and local mode retries the plain call.
            ClientHint.Text = BindAllBox.IsChecked == true
                ? NetworkListen.FormatClientHint(lp, true, [new ListenEndpoint("127.0.0.1", "Loopback", ListenEndpointKind.Loopback)])
                : NetworkListen.FormatClientHint(lp, false);
        }
    }

    private void UpdateCivVisibility()
    {
        var selected = ModelBox.SelectedItem as HamlibModel;
        // A positive address already in the box keeps the panel visible even for models that don't
        // use CI-V.
        CivPanel.IsVisible = HamlibCatalog.UsesCivAddress(selected) || ParseCiv(CivBox.Text) > 0;
    }

    private void OnFilterChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // The current selection is passed as keep so that refiltering preserves it.
        RefillModels(ModelBox.SelectedItem as HamlibModel);
        UpdateCivVisibility();
    }

    private async void OnModelChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
            return;
        UpdateCivVisibility();
        UpdateDigiCatHint();
        UpdateScopeUi();
        // The hints update on every selection change, but defaults reload only when the model id
        // differs from the last applied one, so re-selecting the same model after a filter refill
        // leaves the user's edits alone.
        var modId = (ModelBox.SelectedItem as HamlibModel)?.Id ?? 0;
        if (modId == _appliedModelId)
            return;
        _appliedModelId = modId;
        await ApplyModelDefaultsAsync(ModelBox.SelectedItem as HamlibModel);
    }

    /// <summary>Liest die Hamlib-Vorgaben fuer das gewaehlte Modell und uebernimmt Portparameter im Formular (nicht automatisch gespeichert).</summary>
    private async Task ApplyModelDefaultsAsync(HamlibModel? model)
    {
        // Each call takes a new sequence number. After the await, a newer number means another
        // model was chosen meanwhile, so rapid switching applies only the last model's defaults.
        var seq = Interlocked.Increment(ref _defaultsSeq);
        // With no real model or no Hamlib install, this default-constructed object is what gets
        // applied.
        var defaults = new HamlibModelDefaults();
        if (model is { Id: > 0 } && App.Services.RigFactory.Install != null)
        {
            ProbeText.Foreground = _muted ?? Brushes.Gray;
            ProbeText.Text = I18n.T("radio.defaultsFor", model.DisplayName);
            var install = App.Services.RigFactory.Install!;
            int id = model.Id;
            // The id and install are copied to locals before the parser runs on the thread pool.
            defaults = await Task.Run(() => HamlibModelDefaultsParser.Load(install, id));
        }

        if (seq != _defaultsSeq)
            return;

        ApplyDefaultsToForm(defaults, model);
    }

    private void ApplyDefaultsToForm(HamlibModelDefaults defaults, HamlibModel? model)
    {
        // Clearing _ready makes the change handlers return early while indices are set here, and
        // it is restored before the summary is written.
        _ready = false;
        // Clamping keeps each index within its combo list, so an out-of-range baud index selects
        // the last rate.
        BaudBox.SelectedIndex = Math.Clamp(defaults.BaudRateIndex, 0, RigSettings.BaudRates.Length - 1);
        DataBox.SelectedIndex = Math.Clamp(defaults.DataBitsIndex, 0, 3);
        ParityBox.SelectedIndex = Math.Clamp(defaults.ParityIndex, 0, 4);
        StopBox.SelectedIndex = Math.Clamp(defaults.StopBitsIndex, 0, 2);
        RtsBox.SelectedIndex = Math.Clamp(defaults.RtsMode, 0, 2);
        DtrBox.SelectedIndex = Math.Clamp(defaults.DtrMode, 0, 1);
        SelectPtt(RigPttPolicy.Choice(model?.Id ?? 0, defaults.Ptt));
        TimeoutBox.Value = defaults.TimeoutMs;
        RetryBox.Value = defaults.Retry;
        WriteDelayBox.Value = defaults.WriteDelayMs;
        PostWriteBox.Value = defaults.PostWriteDelayMs;
        // The address is shown in decimal and hex, for example 148 becomes "148  (0x94)", and
        // SaveTo later reads this text back through ParseCiv.
        CivBox.Text = defaults.CivAddress > 0 ? $"{defaults.CivAddress}  (0x{defaults.CivAddress:X2})" : "";
        UpdateCivVisibility();
        // With modelJustSelected true, the PTT port choice is dropped for single-port models.
        SuggestDualPorts(SelectedName(PortBox), SelectedName(PttPortBox), modelJustSelected: true);
        _ready = true;

        if (model is not { Id: > 0 })
        {
            ProbeText.Text = RigParamSets.StatusTextI18n(RigStatus.Disabled);
            return;
        }

        var civNote = defaults.CivAddress > 0 ? $"  CI-V {defaults.CivAddress} (0x{defaults.CivAddress:X2})" : "";
        var ptt = PttBox.SelectedItem as string ?? defaults.NormalizedPtt;
        var catPick = SelectedName(PortBox);
        var pttPick = SelectedName(PttPortBox);
        var dualNote = "";
        if (YaesuDualPort.IsDualCom(model) && !string.IsNullOrWhiteSpace(catPick))
            dualNote = string.IsNullOrWhiteSpace(pttPick) ? $"  ·  CAT {catPick}" : $"  ·  CAT {catPick}  ·  PTT {pttPick}";
        ProbeText.Foreground = _muted ?? Brushes.Gray;
        // Builds the serial summary from the first character of the parity name, so baud 19200, 8
        // data bits, parity "None" and 1 stop bit read "19200 8N1".
        ProbeText.Text = $"{model.DisplayName}  ·  {defaults.Baud} {defaults.DataBits}{defaults.Parity[0]}{defaults.StopBits}  PTT {ptt}{civNote}{dualNote}";
    }

    private void OnRefreshPorts(object? sender, RoutedEventArgs e)
    {
        var cat = SelectedName(PortBox);
        var ptt = SelectedName(PttPortBox);
        // For dual-COM models the assignment is rerun with modelJustSelected false so that current
        // picks are respected.
        if (YaesuDualPort.IsDualCom(ModelBox.SelectedItem as HamlibModel))
        {
            SuggestDualPorts(cat, ptt, modelJustSelected: false);
            return;
        }

        FillPorts(cat, ptt);
        UpdateDualPortUi();
    }

    private void OnPttChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The handler does nothing until the form is ready or while a port refill is pending.
        if (!_ready || _fillingPorts)
            return;
        // The PTT type decides whether the PTT port list gets a blank entry and whether its panel
        // shows, so both lists are rebuilt.
        FillPorts(SelectedName(PortBox), SelectedName(PttPortBox));
        UpdateDualPortUi();
        UpdatePttHint();
    }

    /// <summary>Dual-COM-Modelle: CAT- und PTT-COM vorbelegen.</summary>
    private void SuggestDualPorts(string? cat, string? ptt, bool modelJustSelected)
    {
        if (!YaesuDualPort.IsDualCom(ModelBox.SelectedItem as HamlibModel))
        {
            FillPorts(cat, modelJustSelected ? null : ptt);
            UpdateDualPortUi();
            return;
        }

        // Ports are enumerated on a worker task. _ready is checked again when the post runs on the
        // UI thread, before the assignment plan is applied.
        _ = Task.Run(() =>
        {
            var detailed = SerialPorts.ListDetailed();
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_ready)
                    return;
                var plan = YaesuDualPort.Assign(cat, ptt, detailed, modelJustSelected);
                FillPorts(plan.CatPort, plan.PttPort);
                UpdateDualPortUi();
                // The assignment message appears only when the plan changed something and both
                // ports are set.
                if (plan.Changed && !string.IsNullOrWhiteSpace(plan.CatPort) && !string.IsNullOrWhiteSpace(plan.PttPort))
                {
                    ProbeText.Foreground = _muted ?? Brushes.Gray;
                    ProbeText.Text = I18n.T("radio.dualAssigned", plan.CatPort, plan.PttPort);
                }
            });
        });
    }

    private void UpdateDualPortUi()
    {
        bool dual = YaesuDualPort.IsDualCom(ModelBox.SelectedItem as HamlibModel);
        SerialPortLabel.Text = dual ? I18n.T("radio.catPort") : I18n.T("radio.serialPort");
        PttPortLabel.Text = I18n.T("radio.pttPort");
        PttPortPanel.IsVisible = dual || PttIsHardware();
        PttPortHint.Text = dual ? I18n.T("radio.pttPortHint") : I18n.T("radio.pttPortOptional");
    }

    private bool PttIsHardware()
    {
        // With no selection the mode counts as "RIG", which is not a hardware line.
        var m = PttBox.SelectedItem as string ?? "RIG";
        return m == "RTS" || m == "DTR";
    }

    private static string? SelectedName(ComboBox box) =>
        box.SelectedItem is SerialPortInfo si && !string.IsNullOrWhiteSpace(si.Name) ? si.Name : null;

    /// <summary>
    /// The dual and hardware-PTT state is read on the UI thread before the worker starts. Each call
    /// takes a new generation, and only the newest generation fills the boxes.
    /// </summary>
    private void FillPorts(string? keepCat, string? keepPtt)
    {
        bool dual = YaesuDualPort.IsDualCom(ModelBox.SelectedItem as HamlibModel);
        bool hardwarePtt = PttIsHardware();
        var gen = Interlocked.Increment(ref _portFill);
        _fillingPorts = true;
        _ = Task.Run(() =>
        {
            var cat = SerialPorts.ListDetailedPreferring(keepCat);
            var ptt = SerialPorts.ListDetailedPreferring(keepPtt);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (gen != _portFill)
                    return;
                try
                {
                    FillBox(PortBox, cat, keepCat, includeBlank: false);
                    // The blank "same port" entry is offered only for single-port models using RTS
                    // or DTR PTT.
                    FillBox(PttPortBox, ptt, keepPtt, includeBlank: !dual && hardwarePtt);
                }
                finally
                {
                    // The generation is checked again because selection changes raised while the
                    // boxes fill may start a newer refill, whose flag must stay set.
                    if (gen == _portFill)
                        _fillingPorts = false;
                }
            });
        });
    }

    /// <summary>
    /// Rebuilds the list and skips unnamed ports. An empty keep selects the blank entry (or
    /// nothing), and otherwise the first port whose name matches keep is selected. If keep matches
    /// no port, the selection ends up null even when a blank entry exists.
    /// </summary>
    private static void FillBox(ComboBox box, IReadOnlyList<SerialPortInfo> ports, string? keep, bool includeBlank)
    {
        box.Items.Clear();
        SerialPortInfo? blank = null;
        if (includeBlank)
        {
            blank = new SerialPortInfo { Name = "", Label = I18n.T("radio.pttPortSame") };
            box.Items.Add(blank);
        }

        SerialPortInfo? select = string.IsNullOrWhiteSpace(keep) ? blank : null;
        foreach (var p in ports)
        {
            if (string.IsNullOrWhiteSpace(p.Name))
                continue;
            box.Items.Add(p);
            if (select == null && SerialPorts.SameName(p.Name, keep))
                select = p;
        }

        box.SelectedItem = select;
    }
}
