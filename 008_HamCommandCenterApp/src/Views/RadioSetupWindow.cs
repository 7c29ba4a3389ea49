/*
 * Avalonia control for choosing and configuring the radio link, with its state held by the shared
 * rig service. The link kind is read from the tag of the selected LinkBox item. Activate marks the
 * rig dialog visible, caches brushes and reloads settings, presets and status, then starts a
 * catalog refresh if the catalog is not ready. Deactivate clears that visibility flag. Rig status
 * and language events can arrive on any thread, so they are posted to the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using HamCommandCenter.App;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Radio;
using System;
using System.Linq;

namespace HamCommandCenter.App.Views;

public partial class RadioSetupWindow : UserControl
{
    private IBrush? _accent, _ok, _warn, _danger, _muted;
    public event Action<bool>? ScuModeChanged;

    /// <summary>
    /// Only a ComboBoxItem whose Tag is a string counts, so an untagged or null selection makes all
    /// three kinds false.
    /// </summary>
    public bool ScuSelected => LinkBox.SelectedItem is ComboBoxItem { Tag: string t } && t == "scu";

    public bool IcomSelected => LinkBox.SelectedItem is ComboBoxItem { Tag: string t } && t == "icom";

    public bool SdrSelected => LinkBox.SelectedItem is ComboBoxItem { Tag: string t } && t == "sdr";

    /// <summary>
    /// False for any other tag, such as the plain local link.
    /// </summary>
    public bool RemoteSelected => ScuSelected || IcomSelected || SdrSelected;

    private bool _ready;
    private bool _lanAcknowledged;
    private int _appliedModelId = int.MinValue;
    private string? _appliedPort;
    private string? _appliedPttPort;
    private bool _fillingPorts;
    private int _defaultsSeq;
    private bool _shown;
    private bool _fillingPresets;
    private int _portFill;

    public RadioSetupWindow()
    {
        InitializeComponent();
        FillStaticLists();
        App.Services.Rig.StatusChanged += OnStatusChanged;
        BindAllBox.IsCheckedChanged += OnBindAllChanged;
        AtrBox.IsCheckedChanged += OnAtrChanged;
        AtrHostBox.LostFocus += OnAtrHostLostFocus;
        I18n.Changed += OnLang;
        ApplyI18n();
    }

    public void Activate()
    {
        _shown = true;
        CacheBrushes();
        // Brushes are cached before ReloadFromEngine so RefreshStatus and PresetSay can use them.
        App.Services.Rig.DialogVisible = true;
        ReloadFromEngine();
        if (!App.Services.RigFactory.CatalogReady) KickCatalogRefresh();
    }

    public void Deactivate()
    {
        _shown = false;
        App.Services.Rig.DialogVisible = false;
    }

    private void OnStatusChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(RefreshStatus);

    private void OnLang() => Dispatcher.UIThread.Post(ApplyI18n);

    private void ReloadFromEngine()
    {
        LoadFrom(App.Services.Rig.Settings);
        FillPresets();
        RefreshStatus();
    }

    private void FillPresets()
    {
        var box = this.FindControl<ComboBox>("PresetBox");
        if (box is null) return;
        // An empty list triggers one EnsureRigProfiles call, then the list is read again.
        if (App.Services.RigProfileChoices().Count == 0) App.Services.EnsureRigProfiles();
        var list = App.Services.RigProfileChoices();
        // Set only while the list and selection are assigned in code, and cleared afterwards.
        _fillingPresets = true;
        box.ItemsSource = list;
        // If no profile has the active id, nothing is selected and the name box keeps its old
        // text.
        box.SelectedItem = list.FirstOrDefault(p => p.Id == App.Services.ActiveRigProfileId);
        var name = this.FindControl<TextBox>("PresetNameBox");
        if (name is not null && box.SelectedItem is RigProfileChoice choice) name.Text = choice.Name;
        _fillingPresets = false;
    }

    private void PresetSay(string text, bool bad = false)
    {
        ProbeText.Text = text;
        // The ?? binds to the muted branch only, so the gray fallback never applies when bad is
        // true.
        ProbeText.Foreground = bad ? _danger : _muted ?? Brushes.Gray;
    }
}
