/*
 * Builds the settings page's whole control tree in code inside a five-row grid: a top bar with
 * save and search, a heading, a divider, a body with five tabs of cards, and a bottom save bar.
 * Each named control is stored in its field and registered in one NameScope, which is attached to
 * the page and completed once the tree is built. Both save buttons share Save_Click. The radio tab
 * embeds a RadioSetupWindow, and a hidden no-match message shares the body cell with the tabs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace HamCommandCenter.App.Views;

/// <summary>
/// Shack settings with readable section tabs (Station &amp; profile, Radio, Services).
/// </summary>
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Control fields are assigned only inside InitializeComponent, so they stay null until it has
    /// run.
    /// </summary>
    internal Button SaveButton, HamTestButton, ValidateQrzButton, OpenDataRootButton, ExportLogButton, SaveButtonBottom;

    /// <summary>
    /// HamPassBox and QrzPassBox mask input with '*'. Their placeholder says a blank entry keeps
    /// the stored password.
    /// </summary>
    internal TextBox SetupSearch, CallBox, NameBox, GridBox, AltBox, DxcHostBox, DxcPortBox, RbnHostBox, RbnPortBox,
        HamHostBox, HamUrlBox, HamUserBox, HamPassBox, QrzUserBox, QrzPassBox, PowerBox;

    /// <summary>
    /// ComboBoxItem Tag values such as "system", "lean", "full", "local" and "15" are the keys
    /// behind each choice. The labels shown to the operator are separate from them.
    /// </summary>
    internal ComboBox LangBox, DeskTierBox, Ft8AudioInBox, Ft8AudioOutBox, ClusterNodeBox, PskAgeBox, HamModeBox;

    /// <summary>
    /// Item tags: system, en and es for language; auto, lean and full for the desk tier; local and
    /// remote for the Sentinel mode.
    /// </summary>
    internal ComboBoxItem LangSystem, LangEn, LangEs, DeskTierAuto, DeskTierShack, DeskTierFull, HamModeLocal, HamModeRemote;

    /// <summary>
    /// PskShareBox starts checked, and the other three start unchecked.
    /// </summary>
    internal CheckBox DeskSatBox, ExpBandsBox, SixMetersBox, PskShareBox;

    /// <summary>
    /// Card builds each Border around a StackPanel of its children in argument order, and Tab
    /// stacks the cards the same way.
    /// </summary>
    internal Border OnboardCard, LangCard, DeskCard, StationCard, RadioFormCard, AudioCard, ClusterCard, HamCard, QrzCard,
        MapsCard, ModulesCard, AboutCard;

    /// <summary>
    /// HamLocalPanel and HamPeerPanel hold the local and remote Sentinel fields. ModulesList starts
    /// empty, with 6 px spacing.
    /// </summary>
    internal StackPanel HamLocalPanel, HamPeerPanel, ModulesList;

    /// <summary>
    /// Holds five tabs in the order Station, Radio, Services, Modules, About, and reports tab
    /// changes to SetupTabs_SelectionChanged.
    /// </summary>
    internal TabControl SetupTabs;

    internal TabItem TabStation, TabRadio, TabServices, TabModules, TabAbout;

    /// <summary>
    /// The radio tab shows this RadioSetupWindow inside RadioFormCard.
    /// </summary>
    internal RadioSetupWindow RadioSetup;

    internal HyperlinkButton QrzDocsLink;

    /// <summary>
    /// SaveMsg and SaveMsgBottom sit beside the two save buttons. SetupNoMatch starts hidden and
    /// shares the body grid cell with SetupTabs.
    /// </summary>
    internal TextBlock SaveMsg, SetupTitle, SetupSubtitle,
        OnboardHeader, OnboardHint, OnbIcon1, OnbLabel1, OnbIcon2, OnbLabel2, OnbIcon4, OnbLabel4,
        LangHeader, LangHint,
        DeskHeader, DeskHint, DeskPresetLabel, DeskStatusText, DeskSatHint, ExpBandsHint, SixMetersHint,
        StationHeader, CallLabel, NameLabel, GridLabel, AltLabel, AltHint,
        AudioHeader, AudioHint, Ft8AudioInLabel, Ft8AudioOutLabel,
        ClusterHeader, ClusterOfficialHint, ClusterNodeLabel, DxcHostLabel, DxcPortLabel, RbnHostLabel, RbnPortLabel,
        PskShareHint, PskAgeLabel, PskAgeHint, UdpHint,
        HamHeader, HamHint, HamModeLabel, HamLocalReadyText, HamUrlLabel, HamUserLabel, HamPassLabel, HamLogStatusText,
        QrzHeader, QrzHint, QrzUserLabel, QrzPassLabel, QrzValidateStatus,
        PowerHeader, PowerUriLabel, DataRootLabel, DataRootText, MapsText, TilesText,
        ModulesHeader, ModulesHint, ModulesStatus,
        AboutHeader, AboutVersionText, AboutBy, AboutTag, AboutChips, AboutBeta, AboutBeta1, AboutBeta2,
        AboutScoresHead, AboutScores, AboutThanks, SupportHead, SupportTip, ExportLogMsg,
        SetupNoMatch, SaveMsgBottom;

    /// <summary>
    /// Builds the page in code. Each Named control is registered in one NameScope, which is
    /// attached and completed only after the tree is built, so lookups by name work only once this
    /// method returns.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        // The page is built before it joins a window, so the application's resources are the fallback.
        object? Res(string key) => this.TryFindResource(key, out var own) ? own : Application.Current?.FindResource(key);

        TextBlock Title(string name, string text) =>
            Named(new TextBlock { Text = text, Classes = { "section-title" } }, name);

        TextBlock Field(string name, string text) =>
            Named(new TextBlock { Text = text, Classes = { "field-label" } }, name);

        TextBlock Hint(string name, string? text, Thickness margin) =>
            Named(new TextBlock { Text = text, Classes = { "subtitle" }, TextWrapping = TextWrapping.Wrap, Margin = margin }, name);

        TextBlock Subtitle(string name, string? text) =>
            Named(new TextBlock { Text = text, Classes = { "subtitle" } }, name);

        TextBlock HudLabel(string name, string text, Thickness margin) =>
            Named(new TextBlock { Text = text, Classes = { "hud-label" }, Margin = margin }, name);

        TextBox Input(string name, string? placeholder = null) =>
            Named(new TextBox { Classes = { "setup" }, PlaceholderText = placeholder }, name);

        ComboBox Choice(string name) =>
            Named(new ComboBox { Classes = { "setup" } }, name);

        ComboBoxItem Item(string name, string content, string tag) =>
            Named(new ComboBoxItem { Content = content, Tag = tag }, name);

        Button Action(string name, string content, string cls) =>
            Named(new Button { Content = content, Classes = { cls } }, name);

        TextBlock OnbIcon(string name) =>
            Named(new TextBlock { Text = "○", FontSize = 15, FontWeight = FontWeight.Bold, Width = 18 }, name);

        TextBlock OnbLabel(string name, string text) =>
            Named(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }, name);

        Border Card(string name, params Control[] children)
        {
            var body = new StackPanel();
            body.Children.AddRange(children);
            return Named(new Border { Classes = { "card" }, Child = body }, name);
        }

        TabItem Tab(string name, params Control[] cards)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            stack.Children.AddRange(cards);
            return Named(new TabItem
            {
                Theme = Res("SetupTabItemTheme") as ControlTheme,
                Content = new ScrollViewer
                {
                    Padding = new Thickness(0, 12, 0, 24),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = stack,
                },
            }, name);
        }

        ((ResourceDictionary)Resources).AddDeferred("SetupTabItemTheme", _ => CreateTabItemTheme());

        Styles.Add(new Style(x => x.OfType<HyperlinkButton>().Class("setup-link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.ForegroundProperty, Res("AccentBrush")),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("setup"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.BackgroundProperty, Res("FieldBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Res("TextBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Res("HairlineBrush")),
                new Setter(TextBox.CaretBrushProperty, Res("AccentBrush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("setup"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TabControl>().Class("setup-tabs"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            },
        });

        // Top bar: save + search
        SaveButton = Action(nameof(SaveButton), "Save settings", "primary");
        SaveButton.Click += Save_Click;
        SaveMsg = Named(new TextBlock { Classes = { "subtitle" }, VerticalAlignment = VerticalAlignment.Center }, nameof(SaveMsg));
        var saveTop = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { SaveButton, SaveMsg },
        };
        Grid.SetColumn(saveTop, 0);

        SetupSearch = Named(new TextBox
        {
            Classes = { "setup" },
            Width = 220,
            VerticalAlignment = VerticalAlignment.Center,
        }, nameof(SetupSearch));
        SetupSearch.TextChanged += SetupSearch_TextChanged;
        Grid.SetColumn(SetupSearch, 2);

        var topBar = new Grid
        {
            Margin = new Thickness(24, 16, 24, 0),
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { saveTop, SetupSearch },
        };
        Grid.SetRow(topBar, 0);

        // Heading
        SetupTitle = Named(new TextBlock { Text = "Station Setup", Classes = { "h1" } }, nameof(SetupTitle));
        SetupSubtitle = Named(new TextBlock
        {
            Text = "All station (QTH), equipment and service configuration in one place.",
            Classes = { "subtitle" },
            Margin = new Thickness(0, 2, 0, 0),
        }, nameof(SetupSubtitle));
        var heading = new StackPanel
        {
            Margin = new Thickness(24, 12, 24, 0),
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { SetupTitle, SetupSubtitle },
        };
        Grid.SetRow(heading, 1);

        var divider = new Border
        {
            Height = 1,
            Background = Res("HairlineBrush") as IBrush,
            Margin = new Thickness(24, 12, 24, 0),
        };
        Grid.SetRow(divider, 2);

        // Station tab
        OnboardHeader = Title(nameof(OnboardHeader), "Setup progress");
        OnboardHint = Hint(nameof(OnboardHint),
            "What this station still needs before it is ready to operate, in priority order.",
            new Thickness(0, 0, 0, 10));
        OnbIcon1 = OnbIcon(nameof(OnbIcon1));
        OnbLabel1 = OnbLabel(nameof(OnbLabel1), "Callsign and grid locator set");
        OnbIcon2 = OnbIcon(nameof(OnbIcon2));
        OnbLabel2 = OnbLabel(nameof(OnbLabel2), "CAT (rig control) online");
        OnbIcon4 = OnbIcon(nameof(OnbIcon4));
        OnbLabel4 = OnbLabel(nameof(OnbLabel4), "Official DX cluster reachable");
        OnboardCard = Card(nameof(OnboardCard),
            OnboardHeader,
            OnboardHint,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 8), Children = { OnbIcon1, OnbLabel1 } },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 8), Children = { OnbIcon2, OnbLabel2 } },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { OnbIcon4, OnbLabel4 } });

        LangHeader = Title(nameof(LangHeader), "Language / Idioma");
        LangHint = Hint(nameof(LangHint),
            "Follows the operating system, unless you pick a language here. Ham radio terms (QSO, QSY, DXCC, POTA, FT8) stay the same in both languages.",
            new Thickness(0, 0, 0, 8));
        LangBox = Choice(nameof(LangBox));
        LangBox.SelectionChanged += LangBox_SelectionChanged;
        LangSystem = Item(nameof(LangSystem), "System language / Idioma del sistema", "system");
        LangEn = Item(nameof(LangEn), "English", "en");
        LangEs = Item(nameof(LangEs), "Español", "es");
        LangBox.Items.Add(LangSystem);
        LangBox.Items.Add(LangEn);
        LangBox.Items.Add(LangEs);
        LangCard = Card(nameof(LangCard), LangHeader, LangHint, LangBox);

        DeskHeader = Title(nameof(DeskHeader), "Desk resources");
        DeskHint = Hint(nameof(DeskHint),
            "Amateur radio PCs are small. Auto follows RAM and cores (shack-first). Shack forces the lean profile. Full is opt-in for a strong workstation.",
            new Thickness(0, 0, 0, 8));
        DeskPresetLabel = Field(nameof(DeskPresetLabel), "Profile");
        DeskTierBox = Choice(nameof(DeskTierBox));
        DeskTierAuto = Item(nameof(DeskTierAuto), "Auto (shack-first)", "auto");
        DeskTierShack = Item(nameof(DeskTierShack), "Shack (lean)", "lean");
        DeskTierFull = Item(nameof(DeskTierFull), "Full (this PC)", "full");
        DeskTierBox.Items.Add(DeskTierAuto);
        DeskTierBox.Items.Add(DeskTierShack);
        DeskTierBox.Items.Add(DeskTierFull);
        DeskStatusText = Hint(nameof(DeskStatusText), "", new Thickness(0, 8, 0, 8));
        DeskSatBox = Named(new CheckBox { Content = "Satellite map tiles (Full only)", Margin = new Thickness(0, 4, 0, 0) }, nameof(DeskSatBox));
        DeskSatHint = Hint(nameof(DeskSatHint), "ESRI imagery. Off by default.", new Thickness(0, 4, 0, 0));
        ExpBandsBox = Named(new CheckBox { Content = "Experimental bands", Margin = new Thickness(0, 10, 0, 0) }, nameof(ExpBandsBox));
        ExpBandsHint = Hint(nameof(ExpBandsHint),
            "Show experimental 4 m plus 2200 m, 630 m, 1.25 m, 70 cm, 33 cm and 23 cm. Off by default.",
            new Thickness(0, 4, 0, 0));
        SixMetersBox = Named(new CheckBox { Content = "6 m authorized at this station", Margin = new Thickness(0, 10, 0, 0) }, nameof(SixMetersBox));
        SixMetersHint = Hint(nameof(SixMetersHint),
            "Enable only when your IARU region and national licence permit 50 MHz operation.",
            new Thickness(0, 4, 0, 0));
        DeskCard = Card(nameof(DeskCard),
            DeskHeader, DeskHint, DeskPresetLabel, DeskTierBox, DeskStatusText,
            DeskSatBox, DeskSatHint, ExpBandsBox, ExpBandsHint, SixMetersBox, SixMetersHint);

        StationHeader = Title(nameof(StationHeader), "Station (QTH)");
        CallLabel = Field(nameof(CallLabel), "Callsign");
        CallBox = Input(nameof(CallBox), "CALL");
        NameLabel = Field(nameof(NameLabel), "Station name");
        NameBox = Input(nameof(NameBox));
        GridLabel = Field(nameof(GridLabel), "Grid locator");
        GridBox = Input(nameof(GridBox), "AA00aa");
        AltLabel = Field(nameof(AltLabel), "Altitude (m)");
        AltBox = Input(nameof(AltBox));
        AltHint = Hint(nameof(AltHint),
            "Stored with the station record. VOACAP does not use this altitude.",
            new Thickness(0, 4, 0, 0));
        StationCard = Card(nameof(StationCard),
            StationHeader, CallLabel, CallBox, NameLabel, NameBox, GridLabel, GridBox, AltLabel, AltBox, AltHint);

        TabStation = Tab(nameof(TabStation), OnboardCard, LangCard, DeskCard, StationCard);

        // Radio tab
        RadioSetup = Named(new RadioSetupWindow(), nameof(RadioSetup));
        RadioFormCard = Named(new Border { Margin = new Thickness(0, 4, 0, 0), Child = RadioSetup }, nameof(RadioFormCard));

        AudioHeader = Title(nameof(AudioHeader), "Sound cards");
        AudioHint = Hint(nameof(AudioHint), "USB codec of the radio on this PC.", new Thickness(0, 0, 0, 8));
        Ft8AudioInLabel = Field(nameof(Ft8AudioInLabel), "Receive (input)");
        Ft8AudioInBox = Choice(nameof(Ft8AudioInBox));
        Ft8AudioOutLabel = Field(nameof(Ft8AudioOutLabel), "Transmit (output)");
        Ft8AudioOutBox = Choice(nameof(Ft8AudioOutBox));
        AudioCard = Card(nameof(AudioCard),
            AudioHeader, AudioHint, Ft8AudioInLabel, Ft8AudioInBox, Ft8AudioOutLabel, Ft8AudioOutBox);

        TabRadio = Tab(nameof(TabRadio), RadioFormCard, AudioCard);

        // Services tab
        ClusterHeader = Title(nameof(ClusterHeader), "Autospot / RBN (support nodes)");
        ClusterOfficialHint = Hint(nameof(ClusterOfficialHint),
            "Official cluster: DX Summit (dxsummit.fi, OH8X) — read-only, needs no setup. The nodes below only handle self-spot (autospot) and the CW/RTTY skimmer feed.",
            new Thickness(0, 0, 0, 8));
        ClusterNodeLabel = Field(nameof(ClusterNodeLabel), "Autospot node");
        ClusterNodeBox = Choice(nameof(ClusterNodeBox));
        ClusterNodeBox.SelectionChanged += ClusterNode_SelectionChanged;
        DxcHostLabel = Field(nameof(DxcHostLabel), "Autospot host (Telnet)");
        DxcHostBox = Input(nameof(DxcHostBox), "dxc.w4mya.us");
        DxcPortLabel = Field(nameof(DxcPortLabel), "Port");
        DxcPortBox = Input(nameof(DxcPortBox), "7373");
        RbnHostLabel = Field(nameof(RbnHostLabel), "RBN host");
        RbnHostBox = Input(nameof(RbnHostBox), "telnet.reversebeacon.net");
        RbnPortLabel = Field(nameof(RbnPortLabel), "Port");
        RbnPortBox = Input(nameof(RbnPortBox), "7000");
        PskShareBox = Named(new CheckBox
        {
            Content = "Send what you hear to PSK Reporter",
            Margin = new Thickness(0, 12, 0, 0),
            IsChecked = true,
        }, nameof(PskShareBox));
        PskShareHint = Hint(nameof(PskShareHint),
            "On by default. The map asks both ways: who heard you, and whom you heard.",
            new Thickness(0, 4, 0, 8));
        PskAgeLabel = Field(nameof(PskAgeLabel), "PSK map age");
        PskAgeBox = Choice(nameof(PskAgeBox));
        PskAgeBox.Items.Add(new ComboBoxItem { Content = "15 minutes", Tag = "15" });
        PskAgeBox.Items.Add(new ComboBoxItem { Content = "30 minutes", Tag = "30" });
        PskAgeBox.Items.Add(new ComboBoxItem { Content = "60 minutes", Tag = "60" });
        PskAgeHint = Hint(nameof(PskAgeHint),
            "How far back the map keeps reports. The radio band and mode already filter the map.",
            new Thickness(0, 4, 0, 8));
        UdpHint = Hint(nameof(UdpHint), "", new Thickness(0, 10, 0, 0));
        UdpHint.IsVisible = false;
        ClusterCard = Card(nameof(ClusterCard),
            ClusterHeader, ClusterOfficialHint, ClusterNodeLabel, ClusterNodeBox,
            DxcHostLabel, DxcHostBox, DxcPortLabel, DxcPortBox,
            RbnHostLabel, RbnHostBox, RbnPortLabel, RbnPortBox,
            PskShareBox, PskShareHint, PskAgeLabel, PskAgeBox, PskAgeHint, UdpHint);

        HamHeader = Title(nameof(HamHeader), "Station log");
        HamHint = Hint(nameof(HamHint),
            "Which Sentinel LogBook does this station use — on this PC, or on another host?",
            new Thickness(0, 0, 0, 8));
        HamModeLabel = Field(nameof(HamModeLabel), "Sentinel");
        HamModeBox = Choice(nameof(HamModeBox));
        HamModeBox.SelectionChanged += ServiceMode_SelectionChanged;
        HamModeLocal = Item(nameof(HamModeLocal), "Local (this PC)", "local");
        HamModeRemote = Item(nameof(HamModeRemote), "Remote (another host)", "remote");
        HamModeBox.Items.Add(HamModeLocal);
        HamModeBox.Items.Add(HamModeRemote);
        HamLocalReadyText = Hint(nameof(HamLocalReadyText),
            "Uses http://127.0.0.1:8000. No IP, callsign or password — Local Version station pass.",
            default);
        HamLocalPanel = Named(new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Children = { HamLocalReadyText },
        }, nameof(HamLocalPanel));
        HamUrlLabel = Field(nameof(HamUrlLabel), "IP / host");
        HamHostBox = Input(nameof(HamHostBox), "host or IP");
        HamUrlBox = Named(new TextBox { IsVisible = false }, nameof(HamUrlBox));
        HamUserLabel = Field(nameof(HamUserLabel), "Callsign / user");
        HamUserBox = Input(nameof(HamUserBox), "CALL");
        HamPassLabel = Field(nameof(HamPassLabel), "Password");
        HamPassBox = Input(nameof(HamPassBox), "Leave blank to keep the stored password");
        HamPassBox.PasswordChar = '*';
        HamTestButton = Action(nameof(HamTestButton), "Test login", "secondary");
        HamTestButton.Click += HamTest_Click;
        HamPeerPanel = Named(new StackPanel
        {
            Children =
            {
                HamUrlLabel, HamHostBox, HamUrlBox, HamUserLabel, HamUserBox, HamPassLabel, HamPassBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { HamTestButton },
                },
            },
        }, nameof(HamPeerPanel));
        HamLogStatusText = Hint(nameof(HamLogStatusText), null, new Thickness(0, 8, 0, 0));
        HamCard = Card(nameof(HamCard),
            HamHeader, HamHint, HamModeLabel, HamModeBox, HamLocalPanel, HamPeerPanel, HamLogStatusText);

        QrzHeader = Title(nameof(QrzHeader), "QRZ.com (lookup)");
        QrzHint = Hint(nameof(QrzHint),
            "XML subscription on this PC. Lookup (grid, name, QTH) never goes through Sentinel.",
            new Thickness(0, 0, 0, 8));
        QrzDocsLink = Named(new HyperlinkButton
        {
            Classes = { "setup-link" },
            Content = "QRZ XML data (subscription)",
            NavigateUri = new Uri("https://www.qrz.com/page/xml_data.html", UriKind.RelativeOrAbsolute),
        }, nameof(QrzDocsLink));
        QrzUserLabel = Field(nameof(QrzUserLabel), "QRZ username");
        QrzUserBox = Input(nameof(QrzUserBox));
        QrzPassLabel = Field(nameof(QrzPassLabel), "QRZ password");
        QrzPassBox = Input(nameof(QrzPassBox), "Leave blank to keep the stored password");
        QrzPassBox.PasswordChar = '*';
        ValidateQrzButton = Action(nameof(ValidateQrzButton), "Validate QRZ login", "secondary");
        ValidateQrzButton.Click += ValidateQrz_Click;
        QrzValidateStatus = Named(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Classes = { "subtitle" },
        }, nameof(QrzValidateStatus));
        QrzCard = Card(nameof(QrzCard),
            QrzHeader, QrzHint, QrzDocsLink, QrzUserLabel, QrzUserBox, QrzPassLabel, QrzPassBox,
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0),
                Children = { ValidateQrzButton, QrzValidateStatus },
            });

        PowerHeader = Title(nameof(PowerHeader), "Maps");
        PowerUriLabel = Field(nameof(PowerUriLabel), "Power URI");
        PowerUriLabel.IsVisible = false;
        PowerBox = Input(nameof(PowerBox), "tcp://127.0.0.1:8123");
        PowerBox.IsVisible = false;
        DataRootLabel = Field(nameof(DataRootLabel), "Data root");
        DataRootText = Subtitle(nameof(DataRootText), "—");
        OpenDataRootButton = Action(nameof(OpenDataRootButton), "Open data folder", "secondary");
        OpenDataRootButton.Margin = new Thickness(0, 8, 0, 0);
        OpenDataRootButton.HorizontalAlignment = HorizontalAlignment.Left;
        OpenDataRootButton.Click += OpenDataRoot_Click;
        MapsText = Subtitle(nameof(MapsText), "—");
        TilesText = Subtitle(nameof(TilesText), "—");
        MapsCard = Card(nameof(MapsCard),
            PowerHeader, PowerUriLabel, PowerBox, DataRootLabel, DataRootText, OpenDataRootButton,
            new TextBlock { Text = "maps/", Classes = { "field-label" } },
            MapsText,
            new TextBlock { Text = "tiles/", Classes = { "field-label" } },
            TilesText);

        TabServices = Tab(nameof(TabServices), ClusterCard, HamCard, QrzCard, MapsCard);

        // Modules tab
        ModulesHeader = Title(nameof(ModulesHeader), "Modules");
        ModulesHint = Hint(nameof(ModulesHint),
            "Every desk and tool connects to RADIO. Changes take effect the next time Ham Console starts.",
            new Thickness(0, 0, 0, 10));
        ModulesList = Named(new StackPanel { Spacing = 6 }, nameof(ModulesList));
        ModulesStatus = Hint(nameof(ModulesStatus), null, new Thickness(0, 8, 0, 0));
        ModulesCard = Card(nameof(ModulesCard), ModulesHeader, ModulesHint, ModulesList, ModulesStatus);

        TabModules = Tab(nameof(TabModules), ModulesCard);

        // About tab
        AboutHeader = Title(nameof(AboutHeader), "About");
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://HamCommandCenter/Assets/app.png"))),
            Width = 64,
            Height = 64,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(logo, 0);

        AboutVersionText = Named(new TextBlock
        {
            Text = "3.0.45",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = Res("AccentBrush") as IBrush,
            Margin = new Thickness(0, 4, 0, 4),
        }, nameof(AboutVersionText));
        AboutBy = Named(new TextBlock
        {
            Text = "Developed by DRADENO Software",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Res("AccentBrush") as IBrush,
            Margin = new Thickness(0, 0, 0, 8),
        }, nameof(AboutBy));
        AboutTag = Hint(nameof(AboutTag), "DX console for amateur radio operators on every ham band.", default);
        AboutChips = HudLabel(nameof(AboutChips), "Amateur radio · DX cluster · POTA · all bands", new Thickness(0, 10, 0, 0));
        AboutBeta = HudLabel(nameof(AboutBeta), "BETA TESTER TEAM", new Thickness(0, 16, 0, 4));
        AboutBeta1 = Named(new TextBlock
        {
            Text = "K0TST · Sam Tester",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Res("TextBrush") as IBrush,
        }, nameof(AboutBeta1));
        AboutBeta2 = Named(new TextBlock
        {
            Text = "K1TST · Pat Tester",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Res("TextBrush") as IBrush,
            Margin = new Thickness(0, 2, 0, 0),
        }, nameof(AboutBeta2));
        AboutScoresHead = HudLabel(nameof(AboutScoresHead), "Verification", new Thickness(0, 16, 0, 4));
        AboutScores = Hint(nameof(AboutScores), "", default);
        AboutThanks = Hint(nameof(AboutThanks),
            "With gratitude to the operators who help prove Ham Console on the air.",
            new Thickness(0, 8, 0, 0));
        SupportHead = HudLabel(nameof(SupportHead), "Support", new Thickness(0, 16, 0, 4));
        SupportTip = Hint(nameof(SupportTip),
            "One zip on the Desktop with the radio log, recent module logs, version, modules and settings without passwords. Send it to support.",
            default);
        ExportLogButton = Action(nameof(ExportLogButton), "Export log for support", "secondary");
        ExportLogButton.Margin = new Thickness(0, 8, 0, 0);
        ExportLogButton.HorizontalAlignment = HorizontalAlignment.Left;
        ExportLogButton.Click += ExportLog_Click;
        ExportLogMsg = Hint(nameof(ExportLogMsg), null, new Thickness(0, 6, 0, 0));

        var aboutText = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "HAM CONSOLE",
                    FontSize = 16,
                    FontWeight = FontWeight.Bold,
                    Foreground = Res("TextBrush") as IBrush,
                },
                AboutVersionText, AboutBy, AboutTag, AboutChips, AboutBeta, AboutBeta1, AboutBeta2,
                AboutScoresHead, AboutScores, AboutThanks, SupportHead, SupportTip, ExportLogButton, ExportLogMsg,
            },
        };
        Grid.SetColumn(aboutText, 1);

        AboutCard = Card(nameof(AboutCard),
            AboutHeader,
            new Border
            {
                Background = Res("InsetBrush") as IBrush,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                BorderThickness = new Thickness(1),
                BorderBrush = Res("HairlineBrush") as IBrush,
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children = { logo, aboutText },
                },
            });

        TabAbout = Tab(nameof(TabAbout), AboutCard);

        // Tabs + empty search result
        SetupTabs = Named(new TabControl
        {
            Classes = { "setup-tabs" },
            Margin = new Thickness(24, 0, 24, 0),
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        }, nameof(SetupTabs));
        SetupTabs.SelectionChanged += SetupTabs_SelectionChanged;
        SetupTabs.Items.Add(TabStation);
        SetupTabs.Items.Add(TabRadio);
        SetupTabs.Items.Add(TabServices);
        SetupTabs.Items.Add(TabModules);
        SetupTabs.Items.Add(TabAbout);

        SetupNoMatch = Named(new TextBlock
        {
            Classes = { "subtitle" },
            Text = "No section matches.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 48, 0, 0),
            FontSize = 12,
            IsVisible = false,
        }, nameof(SetupNoMatch));

        var body = new Grid { Children = { SetupTabs, SetupNoMatch } };
        Grid.SetRow(body, 3);

        // Bottom bar
        SaveButtonBottom = Action(nameof(SaveButtonBottom), "Save settings", "primary");
        SaveButtonBottom.Click += Save_Click;
        SaveMsgBottom = Named(new TextBlock { Classes = { "subtitle" }, VerticalAlignment = VerticalAlignment.Center }, nameof(SaveMsgBottom));
        var bottomBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(24, 10, 24, 16),
            Children = { SaveButtonBottom, SaveMsgBottom },
        };
        Grid.SetRow(bottomBar, 4);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Children = { topBar, heading, divider, body, bottomBar },
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
