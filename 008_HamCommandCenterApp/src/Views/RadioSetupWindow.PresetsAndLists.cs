/*
 * Handles the rig preset picker and fills the radio setup form's lists, labels and values.
 * Choosing a preset activates a stored rig profile through App.Services and reloads the form. Save
 * As writes the form into the live rig settings, opens the radio off the UI thread, and only then
 * stores a new profile under the typed name. LoadFrom copies a RigSettings into every control with
 * _ready cleared, so change handlers gated on _ready ignore those updates until it is set again at
 * the end. ApplyI18n rewrites the text for the current language and rebuilds lists whose entries
 * carry translated labels, while KickCatalogRefresh loads the model catalog in the background and
 * then refills the model picker on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Radio;
using SelectingItemsControl = Avalonia.Controls.Primitives.SelectingItemsControl;
using ToggleButton = Avalonia.Controls.Primitives.ToggleButton;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace HamCommandCenter.App.Views;

public partial class RadioSetupWindow : UserControl
{
    /// <summary>
    /// Activates the chosen preset. Events raised while _fillingPresets is set, from a sender that
    /// is not a ComboBox, or with an item that is not a RigProfileChoice are ignored.
    /// </summary>
    private void OnPresetChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_fillingPresets)
        {
            return;
        }

        if (sender is not ComboBox { SelectedItem: RigProfileChoice preset })
        {
            return;
        }

        // Picking the profile that is already active does nothing, so re-selecting it never
        // triggers a reload.
        if (string.Equals(preset.Id, App.Services.ActiveRigProfileId, StringComparison.Ordinal))
        {
            return; // already loaded
        }
        // On refusal the message is shown and the list is rebuilt through FillPresets; the form is
        // not reloaded.
        if (!App.Services.TryActivateRigProfile(preset.Id))
        {
            PresetSay(I18n.T("radio.preset.notNow"), bad: true);
            FillPresets();
            return;
        }
        // The form is re-read from the engine only after a successful switch, and the loaded name
        // is reported afterwards.
        ReloadFromEngine();
        PresetSay(I18n.T("radio.preset.loaded", preset.Name));
    }

    /// <summary>
    /// Steps run in a fixed order: check the name, confirm LAN binding, write the form into
    /// App.Services.Rig.Settings, then open the radio. The profile is stored only if opening did
    /// not throw, so a configuration that fails to open is never saved as a preset.
    /// </summary>
    private async void OnPresetSave(object? sender, RoutedEventArgs e)
    {
        // Same button, clean new radio: a name TYPED by the operator means Save As.
        // It must not silently overwrite whatever preset happens to be selected.
        var typed = this.FindControl<TextBox>("PresetNameBox")?.Text?.Trim() ?? "";
        // An empty or whitespace-only name stops here with a message, and nothing is written to
        // the rig settings.
        if (typed.Length == 0)
        {
            PresetSay(I18n.T("radio.preset.noName"), bad: true);
            return;
        }
        // If the LAN bind confirmation is declined, the save ends before the settings are touched.
        if (!await EnsureLanBindAllowedAsync())
        {
            return;
        }
        // The live settings object is modified before the open attempt, and a later failure
        // returns without restoring it.
        SaveTo(App.Services.Rig.Settings);
        // An exception from opening the radio ends the save with its message shown, before any
        // profile is written.
        try
        {
            await Task.Run(OpenSavedRadio); // off the UI thread
        }
        catch (Exception ex)
        {
            PresetSay(ex.Message, bad: true);
            return;
        }
        // SaveRigProfileAs reports failure as a non-empty string, while an empty string means
        // success; only then is the preset list rebuilt.
        var error = App.Services.SaveRigProfileAs(typed);
        if (error.Length > 0)
        {
            PresetSay(error, bad: true);
            return;
        }
        FillPresets();
        PresetSay(I18n.T("radio.preset.saved", typed));
    }

    /// <summary>
    /// Deletes the preset selected in PresetBox and does nothing when nothing is selected or the
    /// box is not found. A non-empty error string from DeleteRigProfile is shown and leaves the
    /// list untouched.
    /// </summary>
    private void OnPresetDelete(object? sender, RoutedEventArgs e)
    {
        if (this.FindControl<ComboBox>("PresetBox")?.SelectedItem is not RigProfileChoice preset)
        {
            return;
        }
        var error = App.Services.DeleteRigProfile(preset.Id);
        if (error.Length > 0)
        {
            PresetSay(error, bad: true);
            return;
        }
        FillPresets();
        PresetSay(I18n.T("radio.preset.deleted", preset.Name));
    }

    /// <summary>
    /// Loads the Hamlib model catalog on a worker thread, then refills the model picker. Any
    /// exception from EnsureModels is swallowed, so the UI-thread step is still posted.
    /// </summary>
    private void KickCatalogRefresh()
    {
        Task.Run(() =>
        {
            try
            {
                App.Services.RigFactory.EnsureModels();
            }
            catch
            {
            }
            // Avalonia controls may only be changed on the UI thread, so the refill is posted
            // there. It is skipped when _shown is false.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_shown)
                {
                    return;
                }
                // The current selection is kept if it is a HamlibModel; otherwise a placeholder
                // built from the saved settings stands in.
                var keep = ModelBox.SelectedItem as HamlibModel ?? HamlibCatalog.Placeholder(App.Services.Rig.Settings);
                // SCU Radio = обязательно Yaesu.
                var isYaesu = keep is { Id: > 0 }
                              && keep.Manufacturer.Contains("Yaesu", StringComparison.OrdinalIgnoreCase);
                // A model counts as Yaesu only with a positive Id and a manufacturer containing
                // "Yaesu" in any letter case, so a model with Id 0 fails even if its maker
                // matches. With the SCU link chosen and a non-Yaesu model, the catalog model with
                // Id 1049 is used when present; otherwise the earlier choice stays.
                if (ScuSelected && !isYaesu)
                {
                    keep = App.Services.RigFactory.Models.FirstOrDefault(m => m.Id == 1049)
                           ?? keep;
                }
                // Refill even a shown picker: the one-entry placeholder became the real list.
                RefillModels(keep);
            });
        });
    }

    /// <summary>
    /// Sets all form text from I18n for the current language. It also rebuilds state that depends
    /// on that text: link items, scope UI, the DigiCat list, port lists, the model list, status and
    /// the DigiCat hint.
    /// </summary>
    private void ApplyI18n()
    {
        HeaderTitle.Text = I18n.T("radio.win");
        // The subtitle follows the link mode, checked in the order SCU, Icom, SDR, with the plain
        // subtitle as the fallback.
        HeaderSubtitle.Text = ScuSelected ? I18n.T("radio.subtitleScu")
            : IcomSelected ? I18n.T("radio.subtitleIcom")
            : SdrSelected ? I18n.T("radio.subtitleSdr")
            : I18n.T("radio.subtitle");
        RadioCardTitle.Text = I18n.T("radio.card.radio");
        // Controls fetched with FindControl are optional; any that are not found are skipped
        // rather than causing a failure.
        if (this.FindControl<TextBlock>("LinkLabel") is { } lk)
        {
            lk.Text = I18n.T("radio.link");
        }

        foreach (var item in LinkBox.Items)
        {
            if (item is ComboBoxItem ci)
            {
                // Each link item's label comes from its Tag. Any Tag other than scu, icom or sdr,
                // including a missing Tag, gets the direct-link label.
                ci.Content = (ci.Tag as string) switch
                {
                    "scu" => I18n.T("radio.link.scu"),
                    "icom" => I18n.T("radio.link.icom"),
                    "sdr" => I18n.T("radio.link.sdr"),
                    _ => I18n.T("radio.link.direct")
                };
                var tag = ci.Tag as string;
                // SCU and Icom entries whose module is switched off have their label wrapped in
                // the moduleOff text, so the item still names its link.
                bool off = (tag == "scu" && !App.Services.ScuModuleOn)
                           || (tag == "icom" && !App.Services.IcomModuleOn);
                if (off)
                {
                    ci.Content = I18n.T("radio.link.moduleOff", ci.Content as string ?? "");
                }
            }
        }
        RefreshLinkItems();
        if (this.FindControl<TextBlock>("SdrIndexLabel") is { } si)
        {
            si.Text = I18n.T("radio.sdrIndex");
        }
        if (this.FindControl<TextBlock>("SdrPpmLabel") is { } sp)
        {
            sp.Text = I18n.T(LabelKeys.SdrPpm);
        }

        SdrBiasTBox.Content = I18n.T("radio.sdrBiasT");
        if (this.FindControl<TextBlock>("PresetLabel") is { } pl)
        {
            pl.Text = I18n.T("radio.preset");
        }
        if (this.FindControl<TextBlock>("RadioAudioInLabel") is { } rai)
        {
            rai.Text = I18n.T("radio.audioIn");
        }
        if (this.FindControl<CheckBox>("PanOnBox") is { } pcb)
        {
            pcb.Content = I18n.T("radio.pan.on");
        }
        if (this.FindControl<TextBlock>("ScopeNote") is { } sn)
        {
            sn.Text = I18n.T("radio.scope.usbHint");
        }
        UpdateScopeUi();
        if (this.FindControl<TextBlock>("PanIfLabel") is { } pll)
        {
            pll.Text = I18n.T("radio.pan.if");
        }
        if (this.FindControl<CheckBox>("PanInvertedBox") is { } pib)
        {
            pib.Content = I18n.T("radio.pan.inverted");
        }
        if (this.FindControl<TextBlock>("PanHint") is { } ph)
        {
            ph.Text = I18n.T("radio.pan.hint");
        }
        if (this.FindControl<TextBlock>("RadioAudioOutLabel") is { } rao)
        {
            rao.Text = I18n.T("radio.audioOut");
        }
        if (this.FindControl<TextBox>("PresetNameBox") is { } pnb)
        {
            pnb.PlaceholderText = I18n.T("radio.preset.namePlaceholder");
        }
        if (this.FindControl<Button>("PresetSaveButton") is { } psb)
        {
            psb.Content = I18n.T("radio.preset.save");
        }
        if (this.FindControl<Button>("PresetDeleteButton") is { } pdb)
        {
            pdb.Content = I18n.T("radio.preset.delete");
        }
        if (this.FindControl<TextBlock>("PresetHint") is { } pph)
        {
            pph.Text = I18n.T("radio.preset.hint");
        }

        ToolTip.SetTip(SdrBiasTBox, I18n.T("radio.sdrBiasTip"));
        ToolTip.SetTip(SdrPpmBox, I18n.T("radio.sdrPpmTip"));
        if (this.FindControl<TextBlock>("SdrHint") is { } sh)
        {
            sh.Text = I18n.T("radio.sdrHint");
        }

        ScuHostLabel.Text = I18n.T("radio.scuHost");
        ScuHostBox.PlaceholderText = I18n.T("radio.scuHostPlaceholder");
        ScuUserLabel.Text = I18n.T("radio.scuUser");
        ScuPassLabel.Text = I18n.T("radio.scuPass");
        ScuHostHint.Text = I18n.T("radio.scuHint");
        IcomModelLabel.Text = I18n.T("radio.icomModel");
        IcomPanelBtn.Content = I18n.T("radio.icomPanel");
        IcomHostLabel.Text = I18n.T("radio.icomHost");
        IcomHostBox.PlaceholderText = I18n.T("radio.icomHostPlaceholder");
        IcomUserLabel.Text = I18n.T("radio.scuUser");
        IcomPassLabel.Text = I18n.T("radio.scuPass");
        IcomHostHint.Text = I18n.T("radio.icomHint");
        RotorBox.Content = I18n.T("radio.rotor");
        RotorHint.Text = I18n.T("radio.rotorHint");
        ModelLabel.Text = I18n.T("radio.model");
        DigiCatLabel.Text = I18n.T("radio.digiCat");
        AtrBox.Content = I18n.T("radio.atr");
        AtrHostLabel.Text = I18n.T("radio.atrHost");
        AtrHostBox.PlaceholderText = I18n.T("radio.atrHostPlaceholder");
        AtrOpenBtn.Content = I18n.T("radio.atrOpen");
        AtrHostHint.Text = I18n.T("radio.atrHint");
        // Rebuilding the DigiCat list re-translates its three entries and keeps the current choice
        // through SelectedDigiCat.
        FillDigiCatBox(SelectedDigiCat());
        FilterBox.PlaceholderText = I18n.T("radio.modelFilter");
        RefreshPortsButton.Content = I18n.T("radio.refresh");
        // Ports are refilled only when the list already has entries, keeping the selected radio
        // and PTT port names.
        if (PortBox.Items.Count > 0)
        {
            FillPorts(SelectedName(PortBox), SelectedName(PttPortBox));
        }
        UpdateDualPortUi();
        BaudLabel.Text = I18n.T("radio.baud");
        NetCardTitle.Text = I18n.T("radio.card.net");
        NetHint.Text = I18n.T("radio.netHint");
        TcpPortLabel.Text = I18n.T("radio.tcpPort");
        TcpPortHint.Text = I18n.T("radio.tcpPortHint");
        BindAllBox.Content = I18n.T("radio.bindAll");
        BindAllHint.Text = I18n.T("radio.bindAllHint");
        SerialCardTitle.Text = I18n.T("radio.card.serial");
        DataBitsLabel.Text = I18n.T("radio.dataBits");
        ParityLabel.Text = I18n.T("radio.parity");
        StopBitsLabel.Text = I18n.T("radio.stopBits");
        RtsLabel.Text = I18n.T("radio.rts");
        DtrLabel.Text = I18n.T("radio.dtr");
        PttLabel.Text = I18n.T("radio.ptt");
        CivLabel.Text = I18n.T("radio.civ");
        CivHint.Text = I18n.T("radio.civHint");
        AutoPowerBox.Content = I18n.T("radio.autoPower");
        TimingCardTitle.Text = I18n.T("radio.card.timing");
        PollLabel.Text = I18n.T("radio.pollMs");
        TimeoutLabel.Text = I18n.T("radio.timeoutMs");
        RetryLabel.Text = I18n.T("radio.retries");
        WriteDelayLabel.Text = I18n.T("radio.writeDelay");
        PostWriteLabel.Text = I18n.T("radio.postWriteDelay");
        BothModesBox.Content = I18n.T("radio.bothModes");
        TimingHint.Text = I18n.T("radio.timingHint");
        TestButton.Content = I18n.T("radio.test");
        ApplyButton.Content = I18n.T("radio.apply");
        // The probe text is reset to its default when it is empty or while the form is not ready;
        // otherwise a result already shown is kept.
        if (string.IsNullOrWhiteSpace(ProbeText.Text) || !_ready)
        {
            ProbeText.Text = I18n.T("radio.probeDefault");
        }

        // Refills the model list around the current selection, then refreshes the status and the
        // DigiCat hint.
        RefillModels(ModelBox.SelectedItem as HamlibModel);
        RefreshStatus();
        UpdateDigiCatHint();
    }

    /// <summary>
    /// Fills the serial pickers. LoadFrom selects entries by index, clamping DataBitsIndex to 0–3,
    /// ParityIndex to 0–4, StopBitsIndex to 0–2, RtsMode to 0–2 and DtrMode to 0–1, which matches
    /// these list lengths. For example, DataBitsIndex 3 selects "8" and ParityIndex 2 selects
    /// "Even".
    /// </summary>
    private void FillStaticLists()
    {
        foreach (var baud in RigSettings.BaudRates)
        {
            // Rates are formatted with the invariant culture, so the text does not depend on the
            // operator's locale.
            BaudBox.Items.Add(baud.ToString(CultureInfo.InvariantCulture));
        }

        foreach (var bits in new[] { "5", "6", "7", "8" })
        {
            DataBox.Items.Add(bits);
        }
        foreach (var parity in new[] { "None", "Odd", "Even", "Mark", "Space" })
        {
            ParityBox.Items.Add(parity);
        }
        foreach (var stop in new[] { "1", "1.5", "2" })
        {
            StopBox.Items.Add(stop);
        }
        foreach (var control in new[] { "Low", "High", "Handshake" })
        {
            RtsBox.Items.Add(control);
        }
        foreach (var control in new[] { "Low", "High" })
        {
            DtrBox.Items.Add(control);
        }
        foreach (var ptt in PttTypes)
        {
            PttBox.Items.Add(ptt);
        }
        FillDigiCatBox("auto");
    }

    /// <summary>
    /// Rebuilds the auto, analog and data entries with translated labels and selects the one for
    /// keep. _ready is cleared while the items change so OnDigiCatChanged ignores the events, then
    /// restored to its earlier value rather than forced true.
    /// </summary>
    private void FillDigiCatBox(string keep)
    {
        var ready = _ready;
        _ready = false;
        // The key is normalized first; any result other than analog or data selects index 0, auto.
        var key = RigDataCapability.NormalizeOverride(keep);
        DigiCatBox.Items.Clear();
        DigiCatBox.Items.Add(I18n.T("radio.digiCat.auto"));
        DigiCatBox.Items.Add(I18n.T("radio.digiCat.analog"));
        DigiCatBox.Items.Add(I18n.T("radio.digiCat.data"));
        DigiCatBox.SelectedIndex = key switch
        {
            "analog" => 1,
            "data" => 2,
            _ => 0
        };
        _ready = ready;
        UpdateDigiCatHint();
    }

    /// <summary>
    /// Maps the selected index back to its key. Index 0, -1 (nothing selected) and any other value
    /// all give auto.
    /// </summary>
    private string SelectedDigiCat() =>
        DigiCatBox.SelectedIndex switch
        {
            1 => "analog",
            2 => "data",
            _ => "auto"
        };

    /// <summary>
    /// Builds a throwaway RigSettings from the override and the selected model and asks
    /// RigDataCapability for the hint key. With no model selected, the probe uses Id 0; a model
    /// whose Id is not positive also gets the type name NONE.
    /// </summary>
    private void UpdateDigiCatHint()
    {
        if (DigiCatHint is null)
        {
            return;
        }
        var model = ModelBox.SelectedItem as HamlibModel;
        var probe = new RigSettings
        {
            DigiCat = SelectedDigiCat(),
            HamlibModelId = model?.Id ?? 0,
            RigTypeName = model is { Id: > 0 } ? model.DisplayName : "NONE"
        };
        DigiCatHint.Text = I18n.T(RigDataCapability.HintKey(probe));
    }

    /// <summary>
    /// Ignores selection changes made while the form is loading or the list is being rebuilt.
    /// </summary>
    private void OnDigiCatChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        UpdateDigiCatHint();
    }

    /// <summary>
    /// Copies a RigSettings into the whole form. _ready stays false throughout, so handlers gated
    /// on it ignore these changes, and it becomes true only at the end. _appliedPort,
    /// _appliedPttPort and _appliedModelId are taken from the resolved selections, not the raw
    /// saved values.
    /// </summary>
    private void LoadFrom(RigSettings settings)
    {
        _ready = false;
        FilterBox.Text = "";
        IReadOnlyList<HamlibModel> models;
        // Reading the catalog may throw; the load then continues with an empty list so the form
        // still opens.
        try
        {
            models = App.Services.RigFactory.Models;
        }
        catch
        {
            models = Array.Empty<HamlibModel>(); // no catalog → placeholder only
        }
        // The saved model is looked up in the catalog. When it is not found, a placeholder built
        // from the settings is selected instead.
        RefillModels(HamlibCatalog.Resolve(models, settings) ?? HamlibCatalog.Placeholder(settings));
        SuggestDualPorts(settings.PortName, settings.PttPortName, false);
        _appliedPort = SelectedName(PortBox) ?? settings.PortName; // after resolve — alias must win
        _appliedPttPort = SelectedName(PttPortBox);
        // Indices are clamped to the list ranges so an out-of-range saved value still selects an
        // entry; for example, a BaudRateIndex of 99 selects the last rate and -1 selects the
        // first.
        BaudBox.SelectedIndex = Math.Clamp(settings.BaudRateIndex, 0, RigSettings.BaudRates.Length - 1);
        DataBox.SelectedIndex = Math.Clamp(settings.DataBitsIndex, 0, 3);
        ParityBox.SelectedIndex = Math.Clamp(settings.ParityIndex, 0, 4);
        StopBox.SelectedIndex = Math.Clamp(settings.StopBitsIndex, 0, 2);
        RtsBox.SelectedIndex = Math.Clamp(settings.RtsMode, 0, 2);
        DtrBox.SelectedIndex = Math.Clamp(settings.DtrMode, 0, 1);
        SelectPtt(settings.PttType);
        ListenPortBox.Text = settings.ResolvedListenPort().ToString(CultureInfo.InvariantCulture);
        // The form starts from what is SAVED; this session's bind decisions continue
        // from there (enabling LAN again later needs re-confirmation, by design).
        BindAllBox.IsChecked = settings.BindAllInterfaces;
        _lanAcknowledged = settings.BindAllInterfaces;
        // The CI-V address is shown in decimal and as two-digit hex, so 148 shows as "148
        // (0x94)". A value of zero or less leaves the box empty.
        CivBox.Text = settings.CivAddress > 0 ? $"{settings.CivAddress}  (0x{settings.CivAddress:X2})" : "";
        AutoPowerBox.IsChecked = settings.AutoPowerOn;
        PollBox.Value = settings.PollMs;
        TimeoutBox.Value = settings.TimeoutMs;
        RetryBox.Value = settings.Retry;
        WriteDelayBox.Value = settings.WriteDelayMs;
        PostWriteBox.Value = settings.PostWriteDelayMs;
        BothModesBox.IsChecked = App.Services.Rig.SetBothModes;
        FillDigiCatBox(settings.DigiCat);
        SelectLink(settings.Link, settings.ScuHost);
        // Empty SCU and Icom user and password fields fall back to fixed defaults, while empty ATR
        // and Icom hosts stay blank.
        ScuUserBox.Text = string.IsNullOrWhiteSpace(settings.ScuUser) ? "hccdesk" : settings.ScuUser;
        ScuPassBox.Text = string.IsNullOrWhiteSpace(settings.ScuPass) ? "<default-password>" : settings.ScuPass;
        AtrHostBox.Text = string.IsNullOrWhiteSpace(settings.AtrHost) ? "" : settings.AtrHost;
        AtrBox.IsChecked = settings.AtrOn;
        RotorBox.IsChecked = settings.RotorOn;
        IcomHostBox.Text = string.IsNullOrWhiteSpace(settings.IcomHost) ? "" : settings.IcomHost;
        IcomUserBox.Text = string.IsNullOrWhiteSpace(settings.IcomUser) ? "hccdesk" : settings.IcomUser;
        IcomPassBox.Text = string.IsNullOrWhiteSpace(settings.IcomPass) ? "<default-password>" : settings.IcomPass;
        SelectIcomModel(settings.IcomModel);
        FillRadioAudio();
        if (this.FindControl<CheckBox>("PanOnBox") is { } pl)
        {
            pl.IsChecked = settings.PanOn;
        }
        if (this.FindControl<TextBox>("PanIfBox") is { } pif)
        {
            // A pan IF of zero or less shows as an empty box instead of 0.
            pif.Text = settings.PanIfHz > 0 ? settings.PanIfHz.ToString(CultureInfo.InvariantCulture) : "";
        }

        if (this.FindControl<CheckBox>("PanInvertedBox") is { } pinv)
        {
            pinv.IsChecked = settings.PanInverted;
        }
        if (this.FindControl<NumericUpDown>("PanSdrIndexBox") is { } px)
        {
            px.Value = settings.PanSdrIndex;
        }

        ApplyPanVisibility();
        UpdateScopeUi();
        SdrIndexBox.Value = settings.SdrIndex;
        SdrPpmBox.Value = settings.SdrPpm;
        SdrBiasTBox.IsChecked = settings.SdrBiasT;
        ApplyAtrVisibility(settings.AtrOn);
        UpdateCivVisibility();
        UpdateClientHint();
        // Ports are refilled around the resolved selections, falling back to the saved names when
        // nothing is selected.
        FillPorts(SelectedName(PortBox) ?? settings.PortName, SelectedName(PttPortBox) ?? settings.PttPortName);
        UpdateDualPortUi();
        // The applied model Id is 0 when no HamlibModel is selected.
        _appliedModelId = (ModelBox.SelectedItem as HamlibModel)?.Id ?? 0;
        _ready = true;
        UpdateDigiCatHint();
    }

    /// <summary>
    /// Fills the radio audio input and output pickers from the capture and playback device lists,
    /// selecting the stored keys from App.Services.RadioAudioDevices.
    /// </summary>
    private void FillRadioAudio()
    {
        (string inKey, string outKey) = App.Services.RadioAudioDevices;
        // Matches devices by Key, ignoring case. A stored key with no matching device gets an
        // extra entry marked missing instead of being replaced. With no stored key, the first
        // device is selected, or nothing if the list is empty.
        void Fill(string name, IReadOnlyList<Ft8AudioDevice> devices, string selected)
        {
            if (this.FindControl<ComboBox>(name) is not { } box)
            {
                return;
            }
            box.Items.Clear();
            ComboBoxItem? pick = null;
            foreach (var device in devices)
            {
                // A device with an empty name shows the translated default label. The Tag holds
                // its key, and matching uses the key, not the label.
                var item = new ComboBoxItem
                {
                    Content = device.Name.Length > 0 ? device.Name : I18n.T("setup.ft8.audioDefault"),
                    Tag = device.Key
                };
                box.Items.Add(item);
                if (string.Equals(device.Key, selected ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    pick = item;
                }
            }
            if (pick is null && !string.IsNullOrWhiteSpace(selected)) // unplugged → keep
            {
                pick = new ComboBoxItem
                {
                    Content = selected + " (" + I18n.T("radio.audioMissing") + ")",
                    Tag = selected
                };
                box.Items.Add(pick);
            }
            box.SelectedItem = pick ?? (box.Items.Count > 0 ? box.Items[0] : null);
        }

        Fill("RadioAudioInBox", Ft8AudioDevices.Capture(), inKey);
        Fill("RadioAudioOutBox", Ft8AudioDevices.Playback(), outKey);
    }

    /// <summary>
    /// Toggling the pan checkbox only re-evaluates which pan controls are visible.
    /// </summary>
    private void OnPanOnChanged(object? sender, RoutedEventArgs e) => ApplyPanVisibility();
}
