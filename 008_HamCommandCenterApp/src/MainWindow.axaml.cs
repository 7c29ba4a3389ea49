/*
 * Builds and drives the program's single desktop window: it finds the XAML chrome controls, hosts
 * two web views (the deck and a log page), and paints the title ribbon from the application
 * services. Four dispatcher timers split the work: a 1 Hz clock repaints the ribbon, a 200 ms
 * drain pushes engine snapshots only when marked dirty, a 40 ms tick pushes hover scope, and a 100
 * ms tick pushes live radio data. Each ribbon paint ends by choosing which surface is visible and
 * refitting the top bar, which hides low-priority pieces until it fits the window width. Window
 * open, load, resize, move and close events drive desk layout restore, debounced saves and the
 * teardown of timers and child windows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using HamCommandCenter.App.Views;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Radio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HamCommandCenter.App
{
    public partial class MainWindow : Window, IDeckHost
    {
        // --- Decoupled title clock (own 1 Hz timer; independent of the busy push).
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

        // --- WebView push:
        // * LOG items (~200 ms): engine snapshot → payload — coalesced.
        // * HOVER enrichers (40 ms tail): cheap scoped refresh.
        // * LIVE radio (~100 ms): module.live — own lane, separate from the snapshot push.
        private readonly DispatcherTimer _push = new();
        /// <summary>
        /// Polled every 40 ms; each tick calls PushLiveScope.
        /// </summary>
        private readonly DispatcherTimer _scope = new() { Interval = TimeSpan.FromMilliseconds(40) };
        /// <summary>
        /// Polled every 100 ms; each tick calls PushModuleLive, separately from the snapshot drain.
        /// </summary>
        private readonly DispatcherTimer _live = new() { Interval = TimeSpan.FromMilliseconds(100) };
        private int _scopePushed;
        private int _liveBusy;          // overlap guard (push traffic lives in Services)
        private string _liveSent;
        private string _sentinelUrl = "";

        // --- Cached titlebar/modeline pieces.
        private readonly TextBlock _txText;
        private readonly Ellipse _rigDot;
        private readonly Ellipse _pwrDot;       // mirrors the RIG button's state
        private readonly TextBlock _pwrText;    // "RIG ON/OFF" label on the button
        private bool _pwrBusy;                  // the link is re-keying — mark it, don't queue
        private readonly Avalonia.Controls.Shapes.Path _txPip;           // TX / SEND annunciator (turns red), in the top chrome
        private long _lastPushAt;
        /// <summary>
        /// Starts true so the first push tick that passes the ready and interval checks sends a
        /// snapshot.
        /// </summary>
        private bool _dirty = true;

        // --- Hosted child surfaces.
        private readonly NativeWebView _deck;
        private readonly NativeWebView _sentinel;
        private readonly ContentControl _pageHost;
        private SettingsPage? _settingsPage;     // persistent — wraps its own WebView
        private HelpWindow? _help;               // independent WebView, persisted
        private bool _ready;
        private uint _lastApplyStamp;
        private bool _handlersWired;

        // --- Unified desk shell: operator view + persisted windows.
        private string _page = "operations";
        private bool _deskApplied;
        private bool _restoringDesk;
        private PixelPoint _normalPos;
        private double _normalW, _normalH;
        private DispatcherTimer? _deskSaveTimer;   // debounce on close/resize, not per pixel
        private readonly HamCommandCenter.Core.DeckMessageDispatcher _deckDispatch;
        private bool _loopbackWired;          // loopback rig: sim wiring done once

        private readonly ModuleDock _dock = new ModuleDock();

        /// <summary>The program's one desktop window.</summary>
        public static MainWindow? Current { get; private set; }

        // --- Sectioned shell chrome (ShellViewModel) + cached sizing keys.
        private readonly ShellViewModel _shell = new ShellViewModel();
        /// <summary>
        /// Empty at start so the first ApplyChromeScale always runs a fit.
        /// </summary>
        private string _fitKey = "";
        // Rendered globally by Services and inherited through FontSize.
        private double _appliedUiScale = -1;
        // The rev stamp is how we skip rebuilding the profile combo on every ribbon repaint.
        private int _profileRev = -1;
        /// <summary>
        /// Set while the code itself changes the profile combo, so RigProfile_Changed ignores those
        /// selection events.
        /// </summary>
        private bool _syncingProfiles;
        /// <summary>
        /// Keyed by module id, case-insensitive; PaintRibbon marks the entry matching the desk
        /// module as on.
        /// </summary>
        private readonly Dictionary<string, ModeRailButton> _modeRail = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by tool id; PaintRibbon matches the ids "map", "log" and "cluster" to the face
        /// flags.
        /// </summary>
        private readonly Dictionary<string, ModeRailButton> _toolRail = new(StringComparer.OrdinalIgnoreCase);
        // One reentrancy guard for the chrome sizing pass.
        private bool _chromeFitting;

        public MainWindow()
        {
            Current = this;   // last-constructed wins — there is exactly one in practice
            AvaloniaXamlLoader.Load(this);
            _txText = this.FindControl<TextBlock>("TxText")!;
            _rigDot = this.FindControl<Ellipse>("RigDot")!;
            _pwrDot = this.FindControl<Ellipse>("PwrDot")!;
            _pwrText = this.FindControl<TextBlock>("PwrText")!;
            _txPip = this.FindControl<Avalonia.Controls.Shapes.Path>("TxPip")!;
            // Sectioned chrome: desk color + solar + propagation are observable
            // sections bound up front (written by PaintRibbon).
            var chrome = this.FindControl<Border>("ChromeTop");
            // Bound before the first PaintRibbon, so the sections written into _shell show up in
            // the chrome.
            if (chrome != null) chrome.DataContext = _shell;
            _deck = this.FindControl<NativeWebView>("Deck")!;
            _sentinel = this.FindControl<NativeWebView>("SentinelPane")!;
            _pageHost = this.FindControl<ContentControl>("PageHost")!;
            DeckWebHost.ConfigureEnvironment(_deck);
            DeckWebHost.ConfigureEnvironment(_sentinel);
            KeyDown += OnKeyDown;
            // Created after the web views are configured; it receives the services and this window
            // as its deck host.
            _deckDispatch = new HamCommandCenter.Core.DeckMessageDispatcher(App.Services, this);

            // Opened and Loaded both bind the host handle and apply the desk layout; only Loaded
            // also scales the chrome and starts the deck.
            Opened += (_, _) =>
            {
                BindHostHwnd();
                ApplyDeskLayout();
            };
            Loaded += (_, _) => { BindHostHwnd(); ApplyChromeScale(); ApplyDeskLayout(); InitDeck(); };
            // A resize refits the chrome, records the normal bounds and schedules a debounced
            // save; a move does the last two only.
            SizeChanged += (_, _) => { ApplyChromeScale(); RememberNormalDesk(); ScheduleDeskWindowSave(); };
            PositionChanged += (_, _) => { RememberNormalDesk(); ScheduleDeskWindowSave(); };
            Closed += (_, _) =>
            {
                // The desk window state is saved first, before timers stop and child windows
                // close.
                PersistDeskWindow();
                App.Services.Changed -= OnChanged;
                _clock.Stop();
                _push.Stop();
                _scope.Stop();
                _live.Stop();
                _deskSaveTimer?.Stop();
                _dock.CloseAll();
                _help?.Close();
                // Cleared only if no later window has replaced this one as Current.
                if (ReferenceEquals(Current, this)) Current = null;
            };

            // --- Operator view: global shell + whatever surface the desk shows.
            _clock.Tick += (_, _) => { PaintRibbon(); };
            _clock.Start();
            _push.Interval = TimeSpan.FromMilliseconds(200);

            BuildModeRail();
            ApplyLanguage();
            ApplyRailLayout();
            PaintRibbon();
            I18n.Changed += OnLang;
            // Unsubscribes on close so the static language event keeps no reference to a closed
            // window.
            Closed += (_, _) => I18n.Changed -= OnLang;

            // Payload drain (~5 Hz cap).
            _push.Tick += (_, _) =>
            {
                // Nothing goes out until the deck is ready, and only when something has marked the
                // snapshot dirty.
                if (!_ready || !_dirty) return;
                var now = Environment.TickCount64;
                // The timer only polls; the real rate comes from DeskAdapt.PushInterval. With a
                // 500 ms interval, a push at 0 ms lets the next one go at the 600 ms tick, the
                // first tick at least 500 ms later.
                if (now - _lastPushAt < DeskAdapt.PushInterval().TotalMilliseconds) return;
                // The flag is cleared before pushing, so a change flagged while PushSnapshot runs
                // stays pending for a later tick.
                _dirty = false;
                _lastPushAt = now;
                PushSnapshot();
            };
            _push.Start();

            // --- Enrich tail: short trailing window; latest hover/preferred wins.
            _scope.Tick += (_, _) => PushLiveScope();
            _scope.Start();

            // --- Live: own traffic lane.
            _live.Tick += (_, _) => PushModuleLive();
            _live.Start();
            // Post runs ApplyUiFont on the UI thread, so the scale event may be raised from any
            // thread.
            App.Services.UiScaleChanged += () => Dispatcher.UIThread.Post(ApplyUiFont);
        }

        /// <summary>
        /// Refits the top bar only when something that changes its widths has moved: window width,
        /// UI scale, or the desk, solar and propagation texts.
        /// </summary>
        private void ApplyChromeScale()
        {
            ApplyRailLayout();
            var key = string.Join('|',
                Bounds.Width.ToString("0"),
                App.Services.UiScale.ToString("0.###", CultureInfo.InvariantCulture),
                _shell.Desk, _shell.Solar, _shell.Prop);
            // The guard stops a fit that causes layout or size events from starting a nested fit.
            if (key == _fitKey || _chromeFitting) return;
            _chromeFitting = true;
            try
            {
                FitChrome();
                // The key is stored only after a completed fit, so a fit that throws is retried on
                // the next call.
                _fitKey = key;
            }
            finally
            {
                _chromeFitting = false;
            }
        }

        // Drops the lowest-priority chrome pieces until the top bar fits the window.
        private void FitChrome()
        {
            // Measuring against infinite space gives each control its natural width, not one
            // clamped by the current layout.
            var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            void Show(string name, bool visible)
            {
                var c = this.FindControl<Control>(name);
                if (c != null) c.IsVisible = visible;
            }
            void Measure(Control? c) => c?.Measure(infinite);
            double Outer(Control c) => c.DesiredSize.Width + c.Margin.Left + c.Margin.Right;

            var hud = this.FindControl<Control>("TopHud");
            var clock = this.FindControl<Control>("ClockBlock");
            var brand = this.FindControl<Control>("BrandBlock");
            var chrome = this.FindControl<Border>("ChromeTop");

            // Every fit starts from the same baseline: core pieces shown and the propagation,
            // desk, solar and DX sections hidden, so earlier fits leave no trace.
            Show("HudMode", true);
            Show("SepMode", true);
            foreach (var name in new[] { "RigPowerBtn", "SepPwr", "HudRig", "SepRig", "HudTx", "SepTx", "HudDate", "SepDate", "HudLocal", "BrandVersionText", "BrandMarkHost", "BrandLead", "BrandTail", "BrandByline" })
                Show(name, true);
            foreach (var name in new[] { "HudProp", "SepProp", "HudDesk", "SepDesk", "HudSolar", "SepSolar", "HudDx", "SepDx" })
                Show(name, false);

            // Without the HUD, clock or brand blocks there is nothing to fit against, and the
            // baseline visibility is left as set.
            if (hud == null || clock == null || brand == null) return;

            // Before the first layout the chrome may report zero width, so the window width is
            // used then; with no chrome border, 28 pixels are taken off the window width.
            double avail = chrome != null
                ? Math.Max(0, (chrome.Bounds.Width > 1 ? chrome.Bounds.Width : Bounds.Width) - chrome.Padding.Left - chrome.Padding.Right)
                : Math.Max(0, Bounds.Width - 28);
            if (avail <= 1) return;

            Measure(brand);
            double brandW = Outer(brand);
            // The version text goes first if the brand plus 520 pixels for the rest no longer
            // fits.
            if (brandW + 520 > avail)
            {
                Show("BrandVersionText", false);
                Measure(brand);
                brandW = Outer(brand);
            }

            Measure(clock);
            double clockW = Outer(clock);
            // The date is dropped when brand, clock and 360 pixels exceed the room. For example,
            // with 900 available, brand 300 and clock 280, 940 > 900 hides the date; if the clock
            // shrinks to 200, 780 stays under the 280-pixel check below and local time stays.
            if (brandW + clockW + 360 > avail)
            {
                Show("HudDate", false);
                Show("SepDate", false);
                Measure(clock);
                clockW = Outer(clock);
            }
            // Compared against the clock width remeasured after the date was hidden, so local time
            // goes only if dropping the date was not enough.
            if (brandW + clockW + 280 > avail)
            {
                Show("HudLocal", false);
                Measure(clock);
                clockW = Outer(clock);
            }

            var profile = this.FindControl<Control>("RigProfileBlock");
            Measure(profile);
            double profileW = profile == null ? 0 : Outer(profile);
            // The HUD gets whatever width brand, clock and rig profile leave; a missing profile
            // block counts as zero.
            double hudRoom = Math.Max(0, avail - brandW - clockW - profileW);

            Measure(hud);
            // TX goes before rig; the loop stops as soon as the HUD fits with 16 pixels to spare,
            // remeasuring after each removal.
            foreach (var (item, sep) in new[] { ("HudTx", "SepTx"), ("HudRig", "SepRig") })
            {
                if (hud.DesiredSize.Width <= hudRoom - 16) break;
                Show(item, false);
                Show(sep, false);
                Measure(hud);
            }
            // The mode section is hidden last, only when dropping TX and rig did not make the HUD
            // fit.
            if (hud.DesiredSize.Width > hudRoom - 16)
            {
                Show("HudMode", false);
                Show("SepMode", false);
            }
        }

        private void ApplyUiFont()
        {
            // s is the render factor for the current UI scale; every size below is a base pixel
            // size times s, so at s = 1.25 the UTC clock goes from 18 to 22.5.
            double s = DeskUiScale.Render(App.Services.UiScale);
            void Size(string name, double px)
            {
                var t = this.FindControl<TextBlock>(name);
                if (t != null) t.FontSize = px * s;
            }
            // Scale changes under 0.001 are ignored, so repeated scale events do not resize every
            // text block again.
            if (Math.Abs(s - _appliedUiScale) < 0.001) return;
            _appliedUiScale = s;
            // The window font is the inherited default for text not sized by name here.
            FontSize = 12 * s;
            Size("LabStation", 9);
            Size("StationText", 11);
            Size("LabMode", 9);
            Size("ModeText", 11);
            Size("LabRig", 9);
            Size("RigText", 11);
            Size("LabDx", 10);
            Size("DxText", 12);
            Size("LabGrid", 10);
            Size("GridCondText", 12);
            Size("LabProp", 10);
            Size("PropText", 12);
            Size("LabDesk", 10);
            Size("DeskText", 12);
            Size("LabTx", 9);
            Size("TxText", 11);
            Size("LabUtc", 8);
            Size("UtcText", 18);
            Size("LabLocal", 8);
            Size("LocalText", 12);
            Size("LabDate", 8);
            Size("DateText", 12);
            Size("BrandLead", 16);
            Size("BrandTail", 16);
            Size("BrandVersionText", 9);
            Size("BrandByline", 11);
            foreach (var rail in _modeRail.Values.Concat(_toolRail.Values))
                rail.Label.FontSize = 9 * s;
            Size("NavSetup", 9);
            Size("NavHelp", 9);
            // The settings page is sized only if it has been created; before that its font is left
            // untouched.
            if (_settingsPage != null) _settingsPage.FontSize = 12 * s;
        }

        /// <summary>
        /// Sets the rail to a fixed 64-pixel width and centers every rail button's content; buttons
        /// that FindControl does not find are skipped.
        /// </summary>
        private void ApplyRailLayout()
        {
            var rail = this.FindControl<Border>("ChromeRail");
            if (rail != null)
            {
                rail.Width = 64;
                rail.Padding = new Thickness(6, 10);
            }
            var buttons = _modeRail.Values.Concat(_toolRail.Values).Select(r => r.Button)
                .Concat(new[] { "ToolSetup", "ToolHelp" }.Select(name => this.FindControl<Button>(name)));
            foreach (var button in buttons)
            {
                if (button == null) continue;
                button.Padding = new Thickness(0, 4);
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                if (button.Content is StackPanel stack)
                    stack.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }

        private void PaintRibbon()
        {
            var id = App.Services.Identity;
            // All ribbon state is read from services and I18n in one capture, then applied to the
            // shell sections bound to the chrome.
            var face = ShellModel.Capture(
                DateTime.UtcNow, DateTime.Now,
                id.Valid, id.Callsign, id.Grid,
                I18n.T("chrome.notConfigured"),
                id.Valid ? I18n.T("brand.of", id.Callsign) : I18n.T("brand.tagline"),
                App.Services.RibbonMode, "",
                App.Services.GridConditions, App.Services.PropConditions,
                DeskAdapt.HudLabel(),
                App.Services.CatOn, App.Services.CatLabel,
                App.Services.RibbonTransmitting,
                I18n.T("chrome.tx"), I18n.T("chrome.rx"),
                _page,
                App.Services.LogSurfaceOn, !App.Services.LogSurfaceOn,
                App.Services.DeskAux,
                App.Services.WorkModule);
            _shell.Apply(face);

            // Theme brushes are used when the resources exist, with fixed colors as the fallback.
            var ok = (IBrush)(Application.Current?.FindResource("OkBrush") ?? Brushes.LimeGreen);
            var danger = (IBrush)(Application.Current?.FindResource("DangerBrush") ?? Brushes.IndianRed);

            _rigDot.Fill = face.RigOn ? ok : danger;
            _txText.Foreground = face.Transmitting ? danger : ok;
            if (_txPip != null)
            {
                _txPip.Fill = face.Transmitting ? danger : ok;
                ToolTip.SetTip(_txPip, _txText.Text);
            }
            if (_pwrDot != null) _pwrDot.Fill = face.RigOn ? ok : danger;
            if (_pwrText != null)
            {
                // While the link is re-keying the wait text wins over the on or off label, though
                // the color still follows the rig state.
                _pwrText.Text = _pwrBusy ? I18n.T("chrome.pwrWait")
                    : face.RigOn ? I18n.T("chrome.pwrOn") : I18n.T("chrome.pwrOff");
                _pwrText.Foreground = face.RigOn ? ok : danger;
            }
            SetToolOn("RigPowerBtn", face.RigOn);

            var deskModule = App.Services.DeskModuleId;
            foreach (var (moduleId, rail) in _modeRail)
                rail.Button.Classes.Set("on", moduleId == deskModule && !face.Log);
            foreach (var (toolId, rail) in _toolRail)
            {
                // Tool ids other than map, log and cluster are never lit.
                bool on = toolId switch
                {
                    "map" => face.Map && !face.Log,
                    "log" => face.Log,
                    "cluster" => face.Cluster && !face.Log,
                    _ => false,
                };
                rail.Button.Classes.Set("on", on);
            }
            SetToolOn("ToolSetup", face.Setup);
            PaintRigLinkLabel();
            SyncDeskSurfaces();
            SyncRigProfiles();
            // Called on every paint; the fit key in ApplyChromeScale keeps this from refitting
            // unless widths changed.
            ApplyChromeScale();
        }

        private void SyncRigProfiles()
        {
            var box = this.FindControl<ComboBox>("RigProfileBox");
            if (box == null) return;
            int rev = App.Services.RigProfileRev;
            string active = App.Services.ActiveRigProfileId;
            // The combo is rebuilt only when the profile revision changes or its selection no
            // longer matches the active profile.
            if (rev == _profileRev && box.SelectedItem is RigProfileChoice current && current.Id == active) return;
            _profileRev = rev;
            var choices = App.Services.RigProfileChoices();
            _syncingProfiles = true;
            box.ItemsSource = choices;
            // If no choice matches the active id, the combo is left with no selection.
            box.SelectedItem = choices.FirstOrDefault(p => p.Id == active);
            _syncingProfiles = false;
        }

        private void RigProfile_Changed(object? sender, SelectionChangedEventArgs e)
        {
            if (_syncingProfiles) return;
            if (sender is not ComboBox box || box.SelectedItem is not RigProfileChoice choice) return;
            // Reselecting the profile that is already active does nothing.
            if (choice.Id == App.Services.ActiveRigProfileId) return;
            if (App.Services.TryActivateRigProfile(choice.Id)) return;
            // Activation refused — snap the combo back to the profile that is still active.
            _syncingProfiles = true;
            // Snaps back through the combo's own item list; if the items are not profile choices,
            // the selection becomes null.
            var items = box.ItemsSource as IEnumerable<RigProfileChoice>;
            box.SelectedItem = items?.FirstOrDefault(p => p.Id == App.Services.ActiveRigProfileId);
            _syncingProfiles = false;
        }

        public void ShowOperationsDesk()
        {
            ShowPage("operations");
            PaintRibbon();
        }

        /// <summary>
        /// Picks the operations surface: the log page when the log surface is on, otherwise the
        /// deck. Other pages hide only the log pane and leave the deck's visibility as it is.
        /// </summary>
        private void SyncDeskSurfaces()
        {
            if (_page != "operations")
            {
                _sentinel.IsVisible = false;
                return;
            }
            if (App.Services.LogSurfaceOn)
            {
                SyncSentinelPane();
                return;
            }
            _sentinel.IsVisible = false;
            _deck.IsVisible = true;
            var placeholder = this.FindControl<TextBlock>("DeckPlaceholder");
            if (placeholder != null) placeholder.IsVisible = false;
        }

        private void SyncSentinelPane()
        {
            // Repeats the page and log checks, so a call when they do not hold only hides the log
            // pane.
            if (!(_page == "operations" && App.Services.LogSurfaceOn))
            {
                _sentinel.IsVisible = false;
                return;
            }
            _deck.IsVisible = false;
            _sentinel.IsVisible = true;
            var placeholder = this.FindControl<TextBlock>("DeckPlaceholder");
            if (placeholder != null) placeholder.IsVisible = false;
            // Navigation comes after the pane is made visible.
            EnsureSentinel();
        }

        private void EnsureSentinel()
        {
            var url = App.Services.HamLogWebUrl;
            // A blank setting falls back to the local address; a value that does not parse as an
            // absolute URI leaves the pane on whatever it already shows.
            if (string.IsNullOrWhiteSpace(url)) url = "http://127.0.0.1:8000";
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            if (string.Equals(_sentinelUrl, uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase) && _sentinel.Source != null) return;
            _sentinelUrl = uri.AbsoluteUri;
            DeckWebHost.NavigateWhenReady(_sentinel, () => uri);
        }

        private void PaintRigLinkLabel()
        {
            var label = this.FindControl<TextBlock>("LabRig");
            // The label shows the rig link kind text from the services, replacing the localized
            // label.
            if (label != null) label.Text = App.Services.RigLinkKind;
        }

        private void SetToolOn(string name, bool on)
        {
            // A missing button is ignored.
            this.FindControl<Button>(name)?.Classes.Set("on", on);
        }

        private void BuildModeRail()
        {
            // The module rail and tool rail get the same builder, with different dictionaries,
            // flags and click handlers.
            BuildRail("ModeRail", _modeRail, false, OpsMode_Click);
            BuildRail("ToolModuleRail", _toolRail, true, DeskTool_Click);
        }
    }
}
