/*
 * Builds the station setup page: on load it parses the engine's setup JSON and pushes each section
 * into named controls, then turns on dirty tracking and a two-second timer that refreshes the
 * onboarding checklist. Control lookups go through Find, which returns null instead of throwing,
 * so callers here check for null before touching a control. Flags guard re-entry: _linkLock and
 * _langLock stop selection handlers from reacting to selections made during a load, and
 * _suppressDirty keeps the fill from counting as user edits. Language changes repaint labels
 * through ApplyI18n, and the search box hides non-matching cards, then any tab left with no
 * matching card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace HamCommandCenter.App.Views;

/// <summary>
/// Station setup — profile, linked services, language, desk, modules.
/// Searchable, saveable.
/// </summary>
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Created once by LoadCore and reused on later loads; the Tick handler is removed before it is
    /// added so repeated loads never stack a second handler.
    /// </summary>
    private DispatcherTimer? _onboardTimer;

    private static Action<object?>? my;

    /// <summary>True when the form holds unsaved edits.</summary>
    public bool IsDirty { get; private set; }

    public SettingsPage()
    {
        // A fresh name scope is attached before InitializeComponent, so names registered while the
        // markup builds land in a scope owned by this page, which Find checks first.
        NameScope.SetNameScope(this, new NameScope());
        InitializeComponent();
        // Load runs on every Loaded event, so coming back to the page re-reads saved state and
        // resets IsDirty.
        Loaded += (_, _) => Load();
        I18n.Changed += OnLang;
        // Unsubscribing on Unloaded keeps the static I18n.Changed event from calling into a page
        // that is no longer shown.
        Unloaded += (_, _) => I18n.Changed -= OnLang;
    }

    /// <summary>
    /// Posting defers the repaint to the UI thread, so a language change raised on another thread
    /// never touches controls directly.
    /// </summary>
    private void OnLang() =>
        Dispatcher.UIThread.Post(ApplyI18n);

    /// <summary>True once the settings tree is attached and safe for named lookups.</summary>
    private bool UiReady => VisualRoot is not null;

    private T? Find<T>(string name) where T : Control
    {
        try
        {
            // `as T` yields null when the scope holds the name under a different control type;
            // that case also falls through to FindControl.
            return NameScope.GetNameScope(this)?.Find(name) as T ?? this.FindControl<T>(name);
        }
        catch (InvalidOperationException)
        {
            // A lookup that throws is treated the same as a missing control.
            return null;
        }
    }

    /// <summary>Fills every field from the engine's saved state.</summary>
    public void Load()
    {
        // Before the page is attached, loading is deferred to AttachedToVisualTree; removing
        // before adding leaves at most one pending handler however many times Load is called
        // early.
        if (!UiReady)
        {
            AttachedToVisualTree -= LoadWhenAttached;
            AttachedToVisualTree += LoadWhenAttached;
            return;
        }

        try
        {
            LoadCore();
        }
        catch (Exception ex)
        {
            // Any failure in LoadCore, including a JSON section that GetProperty cannot find, is
            // shown as a setup error message instead of escaping to the caller.
            SetMsg(I18n.T("setup.error", ex.Message), error: true);
        }
    }

    private void LoadWhenAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Detaches itself first, so the deferred load runs once per attachment.
        AttachedToVisualTree -= LoadWhenAttached;
        Load();
    }

    private void LoadCore()
    {
        PaintModules();

        // Held true through the whole fill and cleared only after WireDirty and the IsDirty reset,
        // so values pushed in here are not reported as edits.
        _suppressDirty = true;
        // The using disposes the JsonDocument's pooled buffers. The station, radio, cluster, rbn,
        // hamlog, power and maps sections are required, since GetProperty throws when a key is
        // absent; qrz, ft8Audio, psk and desk are optional.
        using var doc = JsonDocument.Parse(App.Services.SetupJson());
        var root = doc.RootElement;
        var s = root.GetProperty("station");
        Set("CallBox", Str(s, "call"));
        Set("NameBox", Str(s, "name"));
        Set("GridBox", Str(s, "grid"));
        Set("AltBox", Str(s, "alt"));

        var r = root.GetProperty("radio");
        Set("CatHostBox", Str(r, "host"));
        Set("CatPortBox", Str(r, "port"));
        // Held until after the maps section, so ServiceMode_SelectionChanged ignores the mode
        // selections made during the fill.
        _linkLock = true;
        // The CAT mode is set to local here whatever was saved; SyncServiceUi later hides the
        // remote panel and puts the loopback host in CatHostBox.
        SelectTagged("CatModeBox", "local");
        var catStatus = Find<TextBlock>("CatStatusText");
        if (catStatus is not null)
            catStatus.Text = Str(r, "status").Length > 0 ? Str(r, "status") : I18n.T("setup.catIdle");
        var cl = root.GetProperty("cluster");
        Set("DxcHostBox", Str(cl, "host"));
        Set("DxcPortBox", Str(cl, "port"));
        FillClusterNodeBox(Str(cl, "host"), ParseInt(Str(cl, "port")));
        var rbn = root.GetProperty("rbn");
        Set("RbnHostBox", Str(rbn, "host"));
        Set("RbnPortBox", Str(rbn, "port"));

        var h = root.GetProperty("hamlog");
        Set("HamUrlBox", Str(h, "url"));
        // An empty saved hamlog host shows as the loopback address.
        Set("HamHostBox", FirstNonEmpty(Str(h, "host"), "127.0.0.1"));
        SelectTagged("HamModeBox", StationLink.Normalize(Str(h, "mode")));
        Set("HamUserBox", Str(h, "user"));
        // Password boxes always start empty; their placeholder, set in ApplyI18n, tells the user
        // the stored secret is kept.
        Set("HamPassBox", "");
        var hamSt = Find<TextBlock>("HamLogStatusText");
        if (hamSt is not null)
        {
            // Only a JSON true literal counts as linked; a string "true" or a missing key reads as
            // not linked.
            var linked = h.TryGetProperty("linked", out var lk) && lk.ValueKind == JsonValueKind.True;
            // Local mode shows the ready text, and remote-but-unlinked asks for credentials.
            // Remote and linked leaves the existing status text and colour untouched.
            if (!StationLink.IsRemote(Tagged("HamModeBox", "local")))
            {
                hamSt.Text = I18n.T("setup.ham.localReady");
                hamSt.Foreground = Application.Current?.FindResource("MutedBrush") as IBrush ?? Brushes.Gray;
            }
            else if (!linked)
            {
                hamSt.Text = I18n.T("setup.ham.needCreds");
                hamSt.Foreground = Application.Current?.FindResource("MutedBrush") as IBrush ?? Brushes.Gray;
            }
        }
        RefreshHamWebLink();
        if (root.TryGetProperty("qrz", out var qrz))
        {
            Set("QrzUserBox", Str(qrz, "user"));
            Set("QrzPassBox", "");
        }
        // When the section is absent, a default JsonElement (ValueKind Undefined) is passed so the
        // fill helpers still run and can reset the boxes.
        if (root.TryGetProperty("ft8Audio", out var audio))
            FillAudioBoxes(audio);
        else
            FillAudioBoxes(default);
        FillPsk(root.TryGetProperty("psk", out var psk) ? psk : default);

        Set("PowerBox", Str(root.GetProperty("power"), "uri"));

        var m = root.GetProperty("maps");
        SetBlock("DataRootText", Str(m, "dataRoot"));
        SetBlock("MapsText", Str(m, "maps"));
        SetBlock("TilesText", Str(m, "tiles"));

        _linkLock = false;

        // Without this lock, restoring the saved language would fire LangBox_SelectionChanged and
        // save and re-apply the language during a load.
        _langLock = true;
        SelectTagged("LangBox", I18n.Preference);
        _langLock = false;

        // The desk block is skipped unless it is a JSON object; each checkbox is ticked only for a
        // JSON true.
        if (root.TryGetProperty("desk", out var desk) && desk.ValueKind == JsonValueKind.Object)
        {
            SelectTagged("DeskTierBox", DeskAdapt.NormalizePreset(Str(desk, "tier")));
            if (Find<CheckBox>("DeskSatBox") is { } sat)
                sat.IsChecked = desk.TryGetProperty("sat", out var sv) && sv.ValueKind == JsonValueKind.True;
            if (Find<CheckBox>("ExpBandsBox") is { } expBands)
                expBands.IsChecked = desk.TryGetProperty("expBands", out var ev) && ev.ValueKind == JsonValueKind.True;
            if (Find<CheckBox>("SixMetersBox") is { } sixM)
                sixM.IsChecked = desk.TryGetProperty("sixMeters", out var mv) && mv.ValueKind == JsonValueKind.True;
            if (Find<TextBlock>("DeskStatusText") is { } deskStatus)
                deskStatus.Text = Str(desk, "hud");
        }

        // Runs after the fill so labels and the CAT status seed see the loaded values, and
        // SyncServiceUi then sets panel visibility from the modes just selected.
        ApplyI18n();
        SyncServiceUi();
        UpdateOnboardingChecklist();
        // Load succeeded — don't leave a stale red error hanging over the
        // perfectly good controls.
        SetMsg("", error: false);

        // Every change from here on counts as unsaved work.
        WireDirty();
        // Cleared after wiring, so any change event raised by WireDirty itself does not leave the
        // form marked dirty.
        IsDirty = false;
        _suppressDirty = false;
        // Called only after suppression is lifted.
        SyncRadio();

        _onboardTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _onboardTimer.Tick -= OnOnboardTick;
        _onboardTimer.Tick += OnOnboardTick;
        _onboardTimer.Start();
        // Stops polling once the page leaves; the next Load restarts the same timer.
        Unloaded += (_, _) => _onboardTimer?.Stop();
    }

    private void OnOnboardTick(object? sender, EventArgs e) => UpdateOnboardingChecklist();

    private void UpdateOnboardingChecklist()
    {
        // Theme brushes are looked up on each refresh, with fixed colours used when the resource
        // is missing.
        var okBrush = Application.Current?.FindResource("OkBrush") as IBrush ?? Brushes.LimeGreen;
        var mutedBrush = Application.Current?.FindResource("MutedBrush") as IBrush ?? Brushes.Gray;

        void Row(string iconName, bool done)
        {
            var icon = Find<TextBlock>(iconName);
            if (icon is null) return;
            icon.Text = done ? "✓" : "○";
            icon.Foreground = done ? okBrush : mutedBrush;
        }

        // Identity is done only when both call and grid contain something other than whitespace; a
        // call of "  " with any grid still shows the open circle.
        var identity = Get("CallBox").Trim().Length > 0 && Get("GridBox").Trim().Length > 0;
        Row("OnbIcon1", identity);
        // The CAT and cluster rows read live service flags rather than form fields, which is why
        // the timer polls them every two seconds.
        Row("OnbIcon2", App.Services.CatOn);
        Row("OnbIcon4", App.Services.DxLive);
    }

    // ============================================================
    // I18N — labels and headers follow the chosen language live
    // ============================================================

    /// <summary>Repaint the whole page in the active language.</summary>
    public void ApplyI18n()
    {
        // Each local helper silently skips a control that Find cannot locate, so a missing label
        // never stops the repaint.
        void Txt(string name, string key)
        {
            var t = Find<TextBlock>(name);
            if (t is not null) t.Text = I18n.T(key);
        }
        void Btn(string name, string key)
        {
            var b = Find<Button>(name);
            if (b is not null) b.Content = I18n.T(key);
        }
        void Link(string name, string key)
        {
            var l = Find<HyperlinkButton>(name);
            if (l is not null) l.Content = I18n.T(key);
        }
        void SetTabHeader(string name, string key)
        {
            var tab = Find<TabItem>(name);
            if (tab is not null) tab.Header = I18n.T(key);
        }

        Txt("OnboardHeader", "setup.onboard.header");
        Txt("OnboardHint", "setup.onboard.hint");
        Txt("OnbLabel1", "setup.onboard.identity");
        Txt("OnbLabel2", "setup.onboard.cat");
        Txt("OnbLabel4", "setup.onboard.cluster");

        Txt("SetupTitle", "setup.title");
        Txt("SetupSubtitle", "setup.subtitle");
        var search = Find<TextBox>("SetupSearch");
        if (search is not null) search.PlaceholderText = I18n.T("setup.search");
        Txt("SetupNoMatch", "setup.noMatch");
        SetTabHeader("TabStation", "setup.station.header");
        SetTabHeader("TabRadio", "setup.rig.header");
        SetTabHeader("TabServices", "setup.ham.header");
        SetTabHeader("TabModules", "setup.mod.header");
        SetTabHeader("TabAbout", "setup.about.header");
        ApplyModulesI18n();

        Txt("LangHeader", "setup.lang.header");
        Txt("LangHint", "setup.lang.hint");
        Txt("DeskHeader", "setup.desk.header");
        Txt("DeskHint", "setup.desk.hint");
        Txt("DeskPresetLabel", "setup.desk.preset");
        var deskAuto = Find<ComboBoxItem>("DeskTierAuto");
        if (deskAuto is not null) deskAuto.Content = I18n.T("setup.desk.auto");
        var deskShack = Find<ComboBoxItem>("DeskTierShack");
        if (deskShack is not null) deskShack.Content = I18n.T("setup.desk.shack");
        var deskFull = Find<ComboBoxItem>("DeskTierFull");
        if (deskFull is not null) deskFull.Content = I18n.T("setup.desk.full");
        var deskSat = Find<CheckBox>("DeskSatBox");
        if (deskSat is not null) deskSat.Content = I18n.T("setup.desk.sat");
        Txt("DeskSatHint", "setup.desk.satHint");
        var deskBands = Find<CheckBox>("ExpBandsBox");
        if (deskBands is not null) deskBands.Content = I18n.T("setup.expBands");
        Txt("ExpBandsHint", "setup.expBandsTip");
        var deskSixM = Find<CheckBox>("SixMetersBox");
        if (deskSixM is not null) deskSixM.Content = I18n.T("setup.sixMeters");
        Txt("SixMetersHint", "setup.sixMetersTip");
        var lSys = Find<ComboBoxItem>("LangSystem");
        if (lSys is not null) lSys.Content = I18n.T("setup.lang.system");
        var lEn = Find<ComboBoxItem>("LangEn");
        if (lEn is not null) lEn.Content = I18n.T("setup.lang.en");
        var lEs = Find<ComboBoxItem>("LangEs");
        if (lEs is not null) lEs.Content = I18n.T("setup.lang.es");

        Txt("StationHeader", "setup.station.header");
        Txt("CallLabel", "setup.call");
        Txt("NameLabel", "setup.name");
        Txt("GridLabel", "setup.grid");
        Txt("AltLabel", "setup.alt");
        Txt("AltHint", "setup.alt.hint");

        Txt("RigHeader", "setup.rig.header");
        Txt("RigHint", "setup.rig.hint");
        Link("HamlibLink", "setup.hamlib.docs");
        Txt("CatModeLabel", "setup.svc.mode");
        Txt("CatHostLabel", "setup.svc.host");
        Txt("CatPortLabel", "setup.tcpPort");
        LabelMode("CatModeLocal", "CatModeRemote");
        Btn("TestCatButton", "setup.testCat");

        Txt("ClusterHeader", "setup.cluster.header");
        Txt("ClusterOfficialHint", "setup.cluster.officialHint");
        Txt("ClusterNodeLabel", "setup.cluster.node");
        Txt("DxcHostLabel", "setup.dxcHost");
        Txt("DxcPortLabel", "setup.port");
        Txt("RbnHostLabel", "setup.rbnHost");
        Txt("RbnPortLabel", "setup.port");
        Txt("UdpHint", "setup.udpHint");

        Txt("HamHeader", "setup.ham.header");
        Txt("HamHint", "setup.ham.hint");
        Txt("HamModeLabel", "setup.ham.mode");
        LabelMode("HamModeLocal", "HamModeRemote");
        var hamLocal = Find<ComboBoxItem>("HamModeLocal");
        if (hamLocal is not null) hamLocal.Content = I18n.T("setup.ham.local");
        var hamRemote = Find<ComboBoxItem>("HamModeRemote");
        if (hamRemote is not null) hamRemote.Content = I18n.T("setup.ham.remote");
        Txt("HamLocalReadyText", "setup.ham.localReady");
        Txt("HamUrlLabel", "setup.ham.host");
        Txt("HamUserLabel", "setup.ham.user");
        Txt("HamPassLabel", "setup.ham.pass");
        Btn("HamTestButton", "setup.ham.test");

        Txt("QrzHeader", "setup.qrz.header");
        Txt("QrzHint", "setup.qrz.hint");
        Link("QrzDocsLink", "setup.qrz.docs");
        Txt("QrzUserLabel", "setup.qrz.user");
        Txt("QrzPassLabel", "setup.qrz.pass");
        Btn("ValidateQrzButton", "setup.qrz.validate");

        Txt("AudioHeader", "radio.audio");
        Txt("AudioHint", "radio.audioHint");
        Txt("Ft8AudioInLabel", "setup.ft8.audioIn");
        Txt("Ft8AudioOutLabel", "setup.ft8.audioOut");
        var pskBox = Find<CheckBox>("PskShareBox");
        if (pskBox is not null) pskBox.Content = I18n.T("setup.ft8.pskShare");
        Txt("PskShareHint", "setup.ft8.pskShareHint");
        Txt("PskAgeLabel", "setup.ft8.pskAge");
        Txt("PskAgeHint", "setup.ft8.pskAgeHint");
        // For each tag and key pair, every item in PskAgeBox whose Tag equals the tag (ordinal)
        // gets the translated text; for example the item tagged "30" receives setup.ft8.pskAge30.
        // A missing box ends the loop.
        foreach (var (id, key) in new[]
        {
            ("15", "setup.ft8.pskAge15"),
            ("30", "setup.ft8.pskAge30"),
            ("60", "setup.ft8.pskAge60"),
        })
        {
            var box = Find<ComboBox>("PskAgeBox");
            if (box is null) break;
            foreach (var item in box.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag as string, id, StringComparison.Ordinal))
                    item.Content = I18n.T(key);
            }
        }

        var hostPh = I18n.T("setup.svc.hostPlaceholder");
        // Both host boxes share one translated placeholder.
        foreach (var n in new[] { "CatHostBox", "HamHostBox" })
        {
            var box = Find<TextBox>(n);
            if (box is not null) box.PlaceholderText = hostPh;
        }
        Btn("BrowseButton", "setup.browse");
        // Both password boxes show the same keep-secret placeholder, matching the empty values set
        // in LoadCore.
        var keep = I18n.T("setup.secret.keep");
        var urlBox = Find<TextBox>("HamUrlBox");
        if (urlBox is not null) urlBox.PlaceholderText = I18n.T("setup.apiUrl.placeholder");
        var hamPass = Find<TextBox>("HamPassBox");
        if (hamPass is not null) hamPass.PlaceholderText = keep;
        var qrzPass = Find<TextBox>("QrzPassBox");
        if (qrzPass is not null) qrzPass.PlaceholderText = keep;
        RefreshHamWebLink();

        Txt("PowerHeader", "setup.power.header");
        Txt("PowerUriLabel", "setup.powerUri");
        Txt("DataRootLabel", "setup.dataRoot");
        Btn("OpenDataRootButton", "setup.dataRoot.open");

        Txt("AboutHeader", "setup.about.header");
        Txt("AboutBy", "setup.about.by");
        Txt("AboutTag", "setup.about.tag");
        Txt("AboutChips", "setup.about.chips");
        Txt("AboutBeta", "setup.about.beta");
        Txt("AboutBeta1", "setup.about.beta1");
        Txt("AboutBeta2", "setup.about.beta2");
        Txt("AboutScoresHead", "setup.about.scoresHead");
        Txt("AboutScores", "setup.about.scores");
        Txt("AboutThanks", "setup.about.thanks");
        Txt("SupportHead", "setup.support.head");
        Txt("SupportTip", "setup.support.tip");
        Btn("ExportLogButton", "setup.support.export");
        var ver = Find<TextBlock>("AboutVersionText");
        if (ver is not null) ver.Text = "3.0.45";

        Btn("SaveButton", "setup.save");
        Btn("SaveButtonBottom", "setup.save");

        // The CAT status label is built locally before the engine has reported
        // anything — show a translated "idle" instead of the English fallback.
        if (Find<TextBlock>("CatStatusText") is { } statusSeed
            && (string.IsNullOrWhiteSpace(statusSeed.Text)
                || statusSeed.Text is "CAT idle" or "CAT en reposo" or "OFFLINE" or "DESCONECTADO"
                || statusSeed.Text == I18n.T("chrome.offline")
                || statusSeed.Text == I18n.T("setup.catIdle")))
            statusSeed.Text = I18n.T("setup.catIdle");
    }

    private void LabelMode(string localName, string remoteName)
    {
        if (Find<ComboBoxItem>(localName) is { } loc) loc.Content = I18n.T("setup.svc.local");
        if (Find<ComboBoxItem>(remoteName) is { } rem) rem.Content = I18n.T("setup.svc.remote");
    }

    // ============================================================
    // SERVICE LINK MODES — local vs remote sync per station brain
    // ============================================================

    private bool _linkLock;
    private bool _langLock;
    private bool _suppressDirty;
    private bool _dirtyWired;
    private bool _scuWired;

    /// <summary>Wired from XAML on the Local/Remote combos.</summary>
    private void ServiceMode_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made during a load or before attachment; a user change marks the form
        // dirty before the panels are resynced.
        if (_linkLock || !UiReady) return;
        MarkDirty();
        SyncServiceUi();
    }

    /// <summary>Show the peer-host fields only for remote links; default hosts.</summary>
    private void SyncServiceUi()
    {
        // A combo with no selection reads as local.
        var catRemote = StationLink.IsRemote(Tagged("CatModeBox", "local"));
        var hamRemote = StationLink.IsRemote(Tagged("HamModeBox", "local"));

        if (Find<StackPanel>("CatRemotePanel") is { } cp)
            cp.IsVisible = catRemote;
        if (Find<StackPanel>("HamPeerPanel") is { } hp)
            hp.IsVisible = hamRemote;
        if (Find<StackPanel>("HamLocalPanel") is { } hl)
            hl.IsVisible = !hamRemote;

        // Local CAT forces the loopback host, overwriting whatever was typed.
        if (!catRemote)
            Set("CatHostBox", "127.0.0.1");
        // A remote hamlog link with an empty host borrows the host from the URL box, but only if
        // StationLink accepts it; a host already typed is left alone.
        if (hamRemote && Get("HamHostBox").Length == 0)
        {
            var fromUrl = StationLink.HostFromUrl(Get("HamUrlBox"));
            if (StationLink.IsUsableHost(fromUrl))
                Set("HamHostBox", fromUrl);
        }
        // Local hamlog mode always uses the loopback host.
        if (!hamRemote)
            Set("HamHostBox", "127.0.0.1");
        RefreshHamWebLink();
    }

    // ============================================================
    // LANGUAGE — applied live, no restart, saved immediately
    // ============================================================

    private void LangBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_langLock || !UiReady) return;
        // The language is saved through the service at once rather than by the Save button, so
        // this change never marks the form dirty.
        App.Services.SetLanguage(Tagged("LangBox", I18n.Preference));
        MainWindow.Current?.ApplyLanguage();
    }

    // ============================================================
    // SETTINGS SEARCH — filter visible cards across setup tabs
    // ============================================================

    private void SetupSearch_TextChanged(object? sender, TextChangedEventArgs e) => ApplySearchFilter();

    /// <summary>Hide cards that do not match the query; tabs with no matches disappear from the strip.</summary>
    private void ApplySearchFilter()
    {
        if (!UiReady) return;
        // A null search box or null text becomes an empty query, which turns filtering off and
        // shows everything.
        var query = Find<TextBox>("SetupSearch")?.Text?.Trim() ?? "";
        var filtering = query.Length > 0;
        var anyMatch = false;
        var tabHas = new Dictionary<string, bool>(StringComparer.Ordinal);

        // A card missing from the tree is skipped. tabHas ORs the results per tab, so a tab with
        // one non-matching card and one matching card still counts as having a match.
        foreach (var name in SearchCardNames)
        {
            if (Find<Border>(name) is not { } card) continue;
            var match = !filtering || ContainsText(card, query);
            card.IsVisible = match;
            if (match) anyMatch = true;
            // Every name in SearchCardNames needs an entry in SearchCardTab; the indexer throws
            // for a name without one.
            var tab = SearchCardTab[name];
            tabHas[tab] = tabHas.TryGetValue(tab, out var had) ? had || match : match;
        }

        TabItem? firstVisible = null;
        foreach (var tabName in new[] { "TabStation", "TabRadio", "TabServices", "TabModules", "TabAbout" })
        {
            if (Find<TabItem>(tabName) is not { } tab) continue;
            // With no query every tab is shown; while filtering, a tab with no matched card, or no
            // card at all, is hidden.
            var show = !filtering || (tabHas.TryGetValue(tabName, out var has) && has);
            tab.IsVisible = show;
            if (show && firstVisible is null) firstVisible = tab;
        }

        var tabs = Find<TabControl>("SetupTabs");
        // If the selected tab was just hidden, selection moves to the first visible tab in strip
        // order; when every tab is hidden, the selection is left as it is.
        if (tabs is not null && tabs.SelectedItem is TabItem selected && !selected.IsVisible
            && firstVisible is not null)
            tabs.SelectedItem = firstVisible;

        if (Find<TextBlock>("SetupNoMatch") is { } noMatch)
            noMatch.IsVisible = filtering && !anyMatch;

        // Runs after card visibility is set, and passes false when the RadioSetup control cannot
        // be found.
        ApplyScuUi(Find<RadioSetupWindow>("RadioSetup")?.ScuSelected ?? false);
    }

    /// <summary>
    /// Depth-first search of the logical tree that stops at the first control whose own text
    /// matches.
    /// </summary>
    private static bool ContainsText(Control root, string query)
    {
        if (MatchesSelf(root, query)) return true;
        foreach (var logical in root.GetLogicalChildren())
        {
            if (logical is Control child && ContainsText(child, query)) return true;
        }
        return false;
    }

    /// <summary>
    /// Arm order matters: TextBox and TextBlock are tested before the general ContentControl arm.
    /// Only string content is compared, so a control whose content is another control matches
    /// through its logical children instead.
    /// </summary>
    private static bool MatchesSelf(Control c, string query) => c switch
    {
        TextBox tb => Has(tb.Text, query) || Has(tb.PlaceholderText, query),
        TextBlock tb => Has(tb.Text, query),
        ComboBox cb => cb.Items.OfType<ComboBoxItem>().Any(i => Has(i.Content as string, query)),
        ContentControl cc => Has(cc.Content as string, query),
        _ => false,
    };

    /// <summary>
    /// Case-insensitive substring test; for example, the query "grid" matches "Grid square", and a
    /// null or empty string never matches.
    /// </summary>
    private static bool Has(string? s, string query) =>
        !string.IsNullOrEmpty(s) && s.Contains(query, StringComparison.OrdinalIgnoreCase);
}
