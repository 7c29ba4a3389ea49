/*
 * Builds the manifest-driven mode and tool rails, routes navigation between the native Setup page
 * and the embedded HTML operations desk, and keeps that desk and its pop-out windows fed with
 * snapshots. Rail and ribbon clicks first pass ConfirmLeaveSettingsAsync, then pick a desk
 * surface, show a page and script the deck. InitDeck wires the loopback providers and WebView
 * events once; OnNavigated marks the deck ready only when the cockpit page loads, and PushAll
 * sends snapshots from then on. Window placement is restored from saved bounds when their centre
 * is on a screen, otherwise fitted to the work area, and saved again through a debounce timer. The
 * flags _ready, _dirty, _page and _restoringDesk gate these paths.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using HamCommandCenter.App.Controls;
using HamCommandCenter.App.Views;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Radio;
using HamCommandCenter.Modules;
using System.Text.Json;
using Path = Avalonia.Controls.Shapes.Path;

namespace HamCommandCenter.App
{
    public partial class MainWindow : Window, IDeckHost
    {
        /// <summary>
        /// Rebuilds one rail from the module manifests, clearing both the panel and the lookup
        /// dictionary first. A manifest gets a button only if it has a Rail entry and its IsTool
        /// matches tools, so each module lands on at most one rail. The button's Tag carries the
        /// module id that the click handlers read back. The ModeRailButton entry keeps the label,
        /// keys and fallback text so ApplyLanguage can relabel without rebuilding. If the panel is
        /// not found, the method returns before the dictionary is cleared.
        /// </summary>
        private void BuildRail(string panelName, System.Collections.Generic.Dictionary<string, ModeRailButton> into, bool tools, EventHandler<RoutedEventArgs> click)
        {
            if (this.FindControl<StackPanel>(panelName) is not { } rail) return;
            rail.Children.Clear();
            into.Clear();
            // When the theme resource is absent, the buttons keep the default Button theme.
            var theme = Application.Current?.FindResource("ToolItemTheme") as ControlTheme;
            foreach (var m in App.Services.Modules.Manifests)
            {
                if (m.Rail is null || m.IsTool != tools) continue;

                var lab = new TextBlock { Text = m.Rail.Label };
                lab.Classes.Add("nav-lab");
                // Build one Path per button: do not share a geometry instance across the visual tree.
                var path = new Path { Classes = { "nav-ico" } };
                // A missing icon resource, or one that is not a Geometry, leaves the path empty,
                // so the button shows only its label.
                if (Application.Current?.FindResource(m.Rail.Icon) is Avalonia.Media.Geometry geo)
                    path.Data = geo;
                var b = new Button { Tag = m.Id };
                b.Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, Spacing = 3, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Children = { path, lab } };
                // The buttons are created after InitializeComponent, so the theme is assigned explicitly.
                if (theme is not null) b.Theme = theme;         // also restores the rounded-rect hover/pressed/selected states
                b.Classes.Add("tool-item");
                b.Click += click;
                // Hidden buttons are still added to the dictionary, so language changes still
                // relabel them.
                b.IsVisible = m.Rail.Visible;                   // per-module rail visibility from the manifest
                rail.Children.Add(b);
                // The indexer assignment means a duplicate module id replaces the earlier
                // dictionary entry, while both buttons stay in the panel.
                into[m.Id] = new ModeRailButton(b, lab, m.Rail.LabelKey, m.Rail.TipKey, m.Rail.Label);
            }
        }

        /// <summary>
        /// Ignores buttons with a blank Tag. It does nothing if the user chooses to stay on unsaved
        /// Setup edits. The surface is set to mosaic before ShowPage reveals the deck. The module
        /// is then selected both through the dispatch command and through the page script.
        /// </summary>
        private async void OpsMode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            var tag = b.Tag?.ToString();
            if (string.IsNullOrWhiteSpace(tag)) return;
            if (!await ConfirmLeaveSettingsAsync("operations")) return;
            App.Services.SetDeskSurface("mosaic"); // MH-3: HTML mosaic is the default desk
            ShowPage("operations");
            _deckDispatch.Dispatch("set-module", JsonSerializer.SerializeToElement(new { view = "work", how = tag }));
            // JsonSerializer.Serialize turns the tag into a quoted, escaped JavaScript string
            // literal, so its contents cannot break out of the call.
            DeckScript("HamCommandCenter.setOps(" + JsonSerializer.Serialize(tag) + ")");
            PaintRibbon();
        }

        // MH-3: tool tabs enter the Operations desk too — same shell, matching tool sheet.
        private async void DeskTool_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            var tag = b.Tag?.ToString();
            if (string.IsNullOrWhiteSpace(tag)) return;
            if (!await ConfirmLeaveSettingsAsync("operations")) return;
            // The "log" tag switches to the log surface and gets no setTool call. Every other tool
            // uses mosaic and is opened in the page by setTool.
            App.Services.SetDeskSurface(tag == "log" ? "log" : "mosaic");
            ShowPage("operations");
            if (tag != "log") DeckScript("HamCommandCenter.setTool(" + JsonSerializer.Serialize(tag) + ")");
            // 'log' keeps its native surface
            PaintRibbon();
        }

        private async void AppNav_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            // Help opens a window and leaves the page unchanged, so no unsaved-edits check is
            // needed.
            if (b.Tag?.ToString() == "help") { OpenHelp(); return; }               // MH-5: window, not a page
            if (b.Tag?.ToString() == "settings")
            {
                // With "settings" as the target, ConfirmLeaveSettingsAsync returns true at once,
                // so this never prompts.
                if (!await ConfirmLeaveSettingsAsync("settings")) return;
                SelectNav("settings");
            }
        }

        // Radio power lives on the ribbon (idempotent SetRadioPowerAsync).
        private async void RigPower_Click(object sender, RoutedEventArgs e)
        {
            // _pwrBusy drops clicks while a power change is in flight. The ribbon is repainted
            // once with the flag set and again after it clears. The finally block resets the flag
            // even when the call throws. The target state is the opposite of the current CatOn.
            if (_pwrBusy) return;
            _pwrBusy = true; PaintRibbon();
            try { await App.Services.SetRadioPowerAsync(!App.Services.CatOn); }
            finally { _pwrBusy = false; PaintRibbon(); }
        }

        /// <summary>Language changed — re-render the header / nav / ribbon / modes / system switch / modules with no restart and no focus loss.</summary>
        private void OnLang() => Dispatcher.UIThread.Post(ApplyLanguage);

        // ============== MH-4: the station ribbon — I18n.T only ==============
        public void ApplyLanguage()
        {
            // Both local helpers skip controls that are not found instead of throwing.
            void Lab(string name, string key) { if (this.FindControl<Avalonia.Controls.TextBlock>(name) is { } t) t.Text = I18n.T(key); }
            void TipBtn(string name, string key) { if (this.FindControl<Avalonia.Controls.Button>(name) is { } b) ToolTip.SetTip(b, I18n.T(key)); }

            Title = I18n.T("win.title") + "  3.0.45";
            if (this.FindControl<TextBlock>("BrandVersionText") is { } ver) ver.Text = "3.0.45";

            // system tools
            Lab("NavSetup", "nav.setup"); Lab("NavHelp", "nav.help");
            // modes — manifest-driven rail
            foreach (var btn in _modeRail.Values.Concat(_toolRail.Values))
            {
                // A translation is used only when the key is non-empty and I18n.T returns
                // something other than the key itself; a result equal to the key is treated as
                // untranslated, and the manifest label is used instead.
                var existing = btn.Key.Length > 0 ? I18n.T(btn.Key) : "";
                btn.Label.Text = existing.Length > 0 && existing != btn.Key ? existing : btn.Fallback;
                // The tip key is TipKey when set, otherwise Key + ".tip". For example, Key "x"
                // with an empty TipKey looks up "x.tip"; if that comes back unchanged, the tooltip
                // falls back to the label text. With both keys empty the tip is empty, which also
                // takes the fallback.
                var tipKey = btn.TipKey.Length > 0 ? btn.TipKey : btn.Key + ".tip";
                var tip = btn.Key.Length > 0 || btn.TipKey.Length > 0 ? I18n.T(tipKey) : "";
                ToolTip.SetTip(btn.Button, tip.Length > 0 && tip != tipKey ? tip : btn.Fallback);
            }
            TipBtn("ToolSetup", "nav.setup"); TipBtn("ToolHelp", "nav.help");
            ApplyRailLayout();

            // ROW 2 — clock / profile / station+link / target / ops
            Lab("LabUtc", "chrome.utc");
            Lab("LabProfile", "chrome.profile");
            if (this.FindControl<ComboBox>("RigProfileBox") is { } rb) ToolTip.SetTip(rb, I18n.T("chrome.profileTip"));
            Lab("LabLocal", "chrome.local");
            Lab("LabDate", "chrome.date");
            Lab("LabPwr", "chrome.pwr"); TipBtn("RigPowerBtn", "chrome.pwrTip");
            Lab("LabStation", "chrome.station");
            PaintRigLinkLabel();
            Lab("LabDx", "chrome.dx"); Lab("LabMode", "chrome.mode"); Lab("LabTx", "chrome.txrx"); Lab("LabGrid", "chrome.solar"); Lab("LabProp", "chrome.prop");
            Lab("LabDesk", "chrome.desk");

            // The settings page and help window exist only after first use, hence the
            // null-conditional calls.
            _settingsPage?.ApplyI18n();
            _help?.ReloadCatalog();
            _dock.SetTitles(PopTitle);           // visible pop-up windows change language live, names intact
            ApplyUiFont();                       // a language change can swap the script profile
            // _dirty marks a pending push so the next snapshot cycle resends state after the
            // language change.
            PaintRibbon(); _dirty = true;
        }

        // F1 (and on every platform the Help button): open the native help window. ⌘/Ctrl+, → Setup.
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Handled stops further routing, so F1 and the Setup shortcut are not also processed
            // by focused controls.
            if (e.Key == Key.F1) { OpenHelp(); e.Handled = true; return; }
            if (e.Key == Key.OemComma && (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control))) { OpenSetup(); e.Handled = true; }
        }

        // C: native Setup is HOSTED. Leaving with unsaved edits asks once.
        private async Task<bool> ConfirmLeaveSettingsAsync(string nextTag)
        {
            // Leaving without a prompt is allowed unless all three hold: the current page is
            // settings, the target is a different page, and the settings page reports unsaved
            // edits. A settings page that was never created counts as clean. When the dialog is
            // shown, its answer decides whether the caller proceeds.
            if (_page != "settings" || nextTag == "settings" || _settingsPage?.IsDirty != true) return true;
            return await ConfirmDialog.AskDiscardAsync(this,
                I18n.T("setup.unsavedTitle"),
                I18n.T("setup.unsavedBody"),
                I18n.T("setup.unsavedStay"),
                I18n.T("setup.unsavedDiscard"));
        }

        // SEL: Setup, Help are system tools; the modes are real pages; Tools stays on Operations (side sheet).
        private void SelectNav(string tag)
        {
            // "tools" maps to the operations page. Tags other than help, operations, settings and
            // tools only repaint the ribbon.
            if (tag == "help") { OpenHelp(); return; }
            if (tag == "operations" || tag == "settings" || tag == "tools") ShowPage(tag == "tools" ? "operations" : tag);
            PaintRibbon();
        }

        // Production pages are native Avalonia only. Unknown tags land on the HTML desk.
        private void ShowPage(string tag)
        {
            // _page is set first, so later unsaved-edit checks see the new page. Only "settings"
            // is native. Every other tag reveals the HTML deck.
            _page = tag;
            bool native = tag == "settings";
            _pageHost.IsVisible = native;
            if (this.FindControl<TextBlock>("DeckPlaceholder") is { } ph) ph.IsVisible = !native;

            // The settings page is created on first entry and reused after that, but Load runs on
            // every entry. If creating or loading it throws, an error text takes its place in the
            // host. The early return keeps the deck hidden while Setup is shown.
            if (native) { _sentinel.IsVisible = false; _deck.IsVisible = false; }
            if (native)
            {
                try
                {
                    _settingsPage ??= new SettingsPage();
                    _pageHost.Content = _settingsPage;
                    _settingsPage.Load();    // pull once on entry
                }
                catch (Exception ex)
                { _pageHost.Content = new TextBlock { Text = I18n.T("setup.error", ex.Message), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24),
                        Foreground = Application.Current?.FindResource("DangerBrush") as IBrush ?? Brushes.IndianRed }; }
                return;
            }
            // Leaving any non-native page notifies the settings page, then resets the deck to its
            // live feed with the ops sheet closed.
            _settingsPage?.Leave();
            RevealDeck();
            DeckScript("HamCommandCenter.closeOps();HamCommandCenter.setFeed('live')");
            PaintRibbon();
        }

        private void RevealDeck()
        {
            // first is captured before SyncDeskSurfaces, and InitDeck runs only while the deck is
            // not yet ready and the sync left it visible. A later call can run InitDeck again
            // until navigation sets _ready, and InitDeck's own flags keep the wiring from
            // repeating.
            bool first = !_ready;
            SyncDeskSurfaces();
            if (first && _deck.IsVisible) InitDeck();
        }

        // ============== IDeckHost — HTML comes back only here ==============
        public void OpenSetup() => SelectNav("settings");
        void IDeckHost.OpenHelp() => OpenHelp();
        void IDeckHost.OpenSetup() => OpenSetup();
        void IDeckHost.OpenHamLogSetup(string section) => OpenHamLogSetup(section);
        void IDeckHost.SelectNav(string page) => SelectNav(page);
        void IDeckHost.SyncPopWindows() => SyncPopWindows();
        /// <summary>
        /// Identity changes mark the snapshot dirty and push it immediately instead of waiting for
        /// the next cycle.
        /// </summary>
        void IDeckHost.OnIdentityApplied() { _dirty = true; PushSnapshot(); PaintRibbon(); }

        /// <summary>
        /// Unlike identity changes, an ops change also reapplies the desk window layout.
        /// </summary>
        void IDeckHost.AfterOps() { _dirty = true; PushAll(); ApplyDeskLayout(); PaintRibbon(); }

        void IDeckHost.PickAdifImport() => PickAdifImportAsync();
        void IDeckHost.Toast(string message) => DeckScript("HamCommandCenter.toast(" + JsonSerializer.Serialize(message) + ")");
        /// <summary>
        /// Lookup and sweep results are posted to the UI thread, so callers on any thread can use
        /// them.
        /// </summary>
        void IDeckHost.PushLookup(string json) => Dispatcher.UIThread.Post(() => PushLookup(json));
        void IDeckHost.PushSweep(string json) => Dispatcher.UIThread.Post(() => PushSweep(json));

        private async Task PickAdifImportAsync()
        {
            // Shows a single-file picker filtered to .adi and .adif files.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = I18n.T("log.import"),
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("ADIF") { Patterns = new[] { "*.adi", "*.adif" } } },
            });
            // A cancelled picker returns an empty list and nothing happens.
            if (files.Count == 0) return;
            // The local file path is preferred, with the URI's local path as fallback.
            var path = files[0].TryGetLocalPath() ?? files[0].Path.LocalPath;
            if (string.IsNullOrWhiteSpace(path)) return;
            var message = App.Services.ImportLocalAdif(path);
            ((IDeckHost)this).Toast(message);
            _dirty = true; PushSnapshot();
            // Callbook enrichment runs without being awaited, so the import result shows right
            // away and a second toast follows when enrichment ends.
            _ = EnrichLogAfterImportAsync();
        }

        /// <summary>
        /// Shows a running notice, waits for the callbook pass, then shows its result message and
        /// pushes the updated log.
        /// </summary>
        private async Task EnrichLogAfterImportAsync()
        {
            ((IDeckHost)this).Toast(I18n.T("log.qrzRunning"));
            var done = await App.Services.EnrichLocalLogCallbookAsync();
            ((IDeckHost)this).Toast(done);
            _dirty = true; PushSnapshot();
        }

        /// <summary>
        /// Rebinds the native window handle, pushes fresh state and starts the engines only for a
        /// valid identity. It switches to the operations desk only when openDesk is true.
        /// </summary>
        public void AfterNativeSetup(bool openDesk = false)
        {
            BindHostHwnd();
            _dirty = true;
            PushSnapshot();
            PaintRibbon();
            if (App.Services.Identity.Valid) App.Services.StartEngines();
            if (openDesk) SelectNav("operations");
        }

        /// <summary>
        /// Falls back to IntPtr.Zero when no platform handle is available. Any exception from
        /// binding is swallowed.
        /// </summary>
        private void BindHostHwnd()
        {
            try
            {
                var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                App.Services.BindHostWindow(handle);
            }
            catch { }
        }

        // ============== workspace window placement — work area, never bare full screen ==============
        private void ApplyDeskLayout()
        {
            BindHostHwnd();
            if (_deskApplied && WindowState == WindowState.Normal) return;
            if (TryRestoreDeskWindow()) { _deskApplied = true; return; }
            ApplyWindowedDeskBounds();
            PersistDeskWindow();
        }

        private bool TryRestoreDeskWindow()
        {
            // Fails when nothing is saved or the saved centre is off every screen. _restoringDesk
            // stays set while Position, WindowState and size change, so RememberNormalDesk and the
            // save scheduler ignore these changes.
            if (!App.Services.TryGetDeskWindow(out var mode, out var x, out var y, out var w, out var h)) return false;
            if (!DeskPlacementOnScreen(x, y, w, h)) return false;
            _restoringDesk = true;
            try
            {
                // Position is set before maximizing, so the window maximizes on the screen holding
                // the saved point. The saved size is kept as the normal bounds to return to on
                // restore.
                Position = new PixelPoint(x, y);
                if (string.Equals(mode, "maximized", StringComparison.OrdinalIgnoreCase))
                {
                    _normalPos = new PixelPoint(x, y); _normalW = w; _normalH = h;
                    if (WindowState != WindowState.Maximized) WindowState = WindowState.Maximized;
                }
                else
                {
                    if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
                    Width = w; Height = h;
                    _normalPos = new PixelPoint(x, y); _normalW = w; _normalH = h;
                }
            }
            finally { _restoringDesk = false; }
            return true;
        }

        private bool DeskPlacementOnScreen(int x, int y, double w, double h)
        {
            if (Screens == null) return true;
            // The probe is the window centre but at least 40 pixels in from the top-left corner.
            // For example, x=100, y=50, w=1600, h=900 gives (900, 500); a 40-wide window probes
            // x+40. The test is half-open, so a probe on a working area's right or bottom edge
            // misses it. With no Screens object, the placement is accepted.
            var probeX = x + Math.Max(40, (int)(w / 2));
            var probeY = y + Math.Max(40, (int)(h / 2));
            foreach (var s in Screens.All)
            {
                var wa = s.WorkingArea;
                if (probeX >= wa.X && probeX < wa.X + wa.Width && probeY >= wa.Y && probeY < wa.Y + wa.Height) return true;
            }
            return false;
        }

        private void RememberNormalDesk()
        {
            // Records bounds only in the normal state and outside a restore. PersistDeskWindow
            // later saves these bounds while the window is maximized.
            if (_restoringDesk || WindowState != WindowState.Normal) return;
            _normalPos = Position; _normalW = Width; _normalH = Height;
        }

        private void ScheduleDeskWindowSave()
        {
            // Acts as a 400 ms debounce: the handler is removed before it is added, so it is
            // attached once, and Stop then Start restarts the countdown. A drag therefore saves
            // once it pauses for 400 ms. Nothing is scheduled before a layout is applied.
            if (_restoringDesk || !_deskApplied) return;
            _deskSaveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _deskSaveTimer.Tick -= OnDeskSaveTick;
            _deskSaveTimer.Tick += OnDeskSaveTick;
            _deskSaveTimer.Stop();
            _deskSaveTimer.Start();
        }

        private void OnDeskSaveTick(object sender, EventArgs e)
        {
            _deskSaveTimer?.Stop();
            PersistDeskWindow();
        }

        private void PersistDeskWindow()
        {
            // When maximized, the remembered normal bounds are saved if they are large enough;
            // otherwise the current ones are. For example, maximized with normal bounds 1280×800
            // at (40, 30) saves "maximized", 40, 30, 1280, 800. Position needs both normal
            // dimensions at least 480×320, while width and height are checked separately. Results
            // under 480×320 are not saved.
            if (_restoringDesk) return;
            var max = WindowState == WindowState.Maximized;
            var pos = max && _normalW >= 480 && _normalH >= 320 ? _normalPos : Position;
            var w = max && _normalW >= 480 ? _normalW : Width;
            var h = max && _normalH >= 320 ? _normalH : Height;
            if (w < 480 || h < 320) return;
            App.Services.SaveDeskWindow(max ? "maximized" : "normal", pos.X, pos.Y, w, h);
        }

        private void ApplyWindowedDeskBounds()
        {
            // Uses the window's screen, else the primary. With no screen, nothing changes and
            // _deskApplied stays false. A non-positive scale is treated as 1.
            var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
            if (screen is null) return;
            var wa = screen.WorkingArea;
            var work = new DeskLayout.PixelRect(wa.X, wa.Y, wa.Width, wa.Height);
            var scale = DesktopScaling > 0 ? DesktopScaling : 1.0;
            if (DeskLayout.FillsWorkArea(work, scale))
            {
                // When the work area is judged to be filled, the window is maximized instead of
                // sized.
                if (WindowState != WindowState.Maximized) WindowState = WindowState.Maximized;
                _deskApplied = true;
                return;
            }
            if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
            // Position is in device pixels, while Width and Height are in scaled units, hence the
            // division. For example, fit.W 2880 at scale 1.5 gives Width 1920.
            var fit = DeskLayout.FitDeskWorkScaled(work, scale, 1920, 1080, 20);
            Position = new PixelPoint(fit.X, fit.Y);
            Width = fit.W / scale;
            Height = fit.H / scale;
            _deskApplied = true;
        }

        // ============== help window (Avalonia HelpWindow - real selectable text) ==============
        private void OpenHelp()
        {
            // Keeps a single help window: a visible one is activated, and Closed clears the field
            // so the next call creates a new window owned by this one.
            if (_help is { IsVisible: true }) { _help.Activate(); return; }
            _help = new HelpWindow();
            _help.Closed += (_, _) => _help = null;
            _help.Show(this);
        }

        // ============== native rf-scope floater ==============
        private void PushLiveScope()
        {
            // Sends a scope frame only when the deck is ready and the frame's Generation differs
            // from the last one sent. Level bytes travel as base64 inside the JSON.
            if (!_ready) return;
            var f = App.Services.RfScope;
            if (f == null || f.Generation == _scopePushed) return;
            _scopePushed = f.Generation;
            var json = JsonSerializer.Serialize(new
            {
                id = f.Generation,
                sp = f.SpanHz,
                c = f.CenterHz,
                lo = f.LowHz,
                hi = f.HighHz,
                mode = f.Mode == RfScopeMode.Fixed ? "fixed" : "center",
                t = f.UtcTicks,
                b = Convert.ToBase64String(f.Level),
            });
            DeckScript("HamCommandCenter.rfScope(" + json + ")");
        }

        // Window-only modules push their live pane separately from the snapshot: off-thread read + last-sent tracking.
        private void PushModuleLive()
        {
            // CompareExchange moves _liveBusy from 0 to 1 and returns early if it was already 1.
            // At most one read runs on the thread pool at a time, and the finally block releases
            // the flag.
            if (!_ready || Interlocked.CompareExchange(ref _liveBusy, 1, 0) != 0) return;   // pushes are never concurrent
            _ = Task.Run(() => {
                try
                {
                    var json = App.Services.ModuleLiveJson();
                    // Identical JSON is not resent. The script call is posted back to the UI
                    // thread and checks that the page defines the function before calling it.
                    if (json is null || json == _liveSent) return;
                    _liveSent = json;
                    Dispatcher.UIThread.Post(() => DeckScript("window.lorralorModLive && window.lorralorModLive(" + json + ")"));
                }
                catch { }
                finally { Volatile.Write(ref _liveBusy, 0); }
            });
        }

        // ============== integration ==============
        /// <summary>Helper for WebView scripts (guards _ready).</summary>
        private void DeckScript(string script) { try { if (_ready) _deck.InvokeScript(script); } catch { } }

        /// <summary>Opens the LogBook setup off the UI thread; errors go to stderr.</summary>
        public void OpenHamLogSetup(string section = null)
        {
            _ = Task.Run(() => {
                var err = App.Services.OpenHamLogSetup(section);
                if (!string.IsNullOrEmpty(err)) Console.Error.WriteLine("Sentinel LogBook Setup: " + err);
            });
        }

        private void InitDeck()
        {
            // Loopback providers are assigned once. HTTP polling gets the full snapshot, while
            // SnapshotForView serves a named view.
            if (!_loopbackWired)
            {
                // A page polling over HTTP gets the whole snapshot: the window's own push keeps the
                // incremental "same" answers to itself.
                App.Deck.SnapshotProvider = () => App.Services.SnapshotJson("");
                App.Deck.SnapshotForView = view => App.Services.SnapshotJson(view);
                App.Deck.HealthProvider = () => App.Services.HealthJson();
                // deck commands always run on the UI thread
                App.Deck.DeckCommandHandler = body => {
                    // Invoke blocks the calling thread until the UI thread has run the command, so
                    // the HTTP caller receives its result.
                    if (!Dispatcher.UIThread.CheckAccess()) return Dispatcher.UIThread.Invoke(() => _deckDispatch.ExecuteJson(body));
                    return _deckDispatch.ExecuteJson(body);
                };
                _loopbackWired = true;
            }
            // Event handlers are attached once, so repeated InitDeck calls do not subscribe twice.
            if (!_handlersWired)
            {
                DeckWebHost.LockToDeck(_deck);
                _deck.NavigationCompleted += OnNavigated;
                _deck.WebMessageReceived += OnWebMessage;
                App.Services.Changed += OnChanged;
                _handlersWired = true;
            }
            // The query includes a tick count, so every navigation requests a fresh URL instead of
            // a cached page.
            DeckWebHost.NavigateWhenReady(_deck, () => new Uri(App.Deck.CockpitUrl + "?v=3.0.45&r=" + Environment.TickCount64));
        }

        /// <summary>
        /// Only flags a pending push; the snapshot is sent later by PushAll.
        /// </summary>
        private void OnChanged() => _dirty = true;

        private void OnNavigated(object sender, WebViewNavigationCompletedEventArgs e)
        {
            // Prefers the WebView's current source over the request URI. Blank or about: pages are
            // ignored.
            var uri = _deck.Source?.AbsoluteUri ?? e.Request?.AbsoluteUri ?? "";
            if (uri.Length == 0 || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
            if (!uri.Contains("cockpit.html", StringComparison.OrdinalIgnoreCase)) return;   // any other nav (CDN, …) must NOT wire the desk
            // The deck counts as ready only here, after the cockpit page loads, which unblocks
            // DeckScript and PushAll.
            _ready = true; _dirty = true;
            BindHostHwnd();
            ApplyDeskLayout();
            // platform bridge: invokeCSharpAction posts through whichever host messaging API exists
            try {
                // The injected bridge keeps any invokeCSharpAction the page already defines.
                // Otherwise it sends string or JSON-stringified bodies through whichever host
                // channel the page exposes.
                _deck.InvokeScript("(function(){\r\n" +
                    "  window.__lorralorHosted = true;\r\n" +
                    "  if (typeof window.invokeCSharpAction === 'function') return;\r\n" +
                    "  window.invokeCSharpAction = function(body) {\r\n" +
                    "    var s = typeof body === 'string' ? body : JSON.stringify(body);\r\n" +
                    "    try { if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(s); return; } } catch (e) {}\r\n" +
                    "    try {\r\n" +
                    "      if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.invokeCSharpAction)\r\n" +
                    "        window.webkit.messageHandlers.invokeCSharpAction.postMessage(s);\r\n" +
                    "    } catch (e) {}\r\n" +
                    "  };\r\n" +
                    "})();");
            } catch { }
            App.Services.NeedI18n();
            // Cockpit init is a full cold push; incremental snapshots resume after it.
            App.Services.UseIncrementalSnapshots(false);
            // Station start runs on the thread pool, so navigation handling does not wait for it.
            _ = Task.Run(() => App.Services.StartStation());
            App.Services.ExitRequested += () => Dispatcher.UIThread.Post(Close);
            App.Services.StartBackground();
            // Without a valid identity, the user is sent to Setup on first load.
            if (!App.Services.Identity.Valid) SelectNav("settings");      // first-run → setup page
            SyncPopWindows();
            PushAll();
        }

        public void PushAll()
        {
            // Returns before any work until the deck is ready. Each pass is bracketed by
            // BeginSnapshotPass and EndSnapshotPass, and incremental snapshots are switched on
            // after the first push, even a failed one.
            if (!_ready) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                SyncPopWindows();
                App.Services.BeginSnapshotPass();
                try {
                var json = App.Services.SnapshotJson();
                // The main deck is sent the snapshot only when its hash, ignoring the clock,
                // differs from the last one applied. Pop-out windows are pushed on every call
                // either way.
                var stamp = SnapshotRev.HashWithoutClock(json);     // don't repaint just because the wall clock ticked
                if (stamp != _lastApplyStamp)
                {
                    _lastApplyStamp = stamp;
                    _deck.InvokeScript("HamCommandCenter.apply(" + json + ")");
                }
                _dock.PushEach((win, id) => PushPop(win, PopView(id)));
                DeskPerf.NotePush(sw.ElapsedMilliseconds, json.Length);
                } finally { App.Services.EndSnapshotPass(); App.Services.UseIncrementalSnapshots(true); }
            }
            catch { _dirty = true; }        // a failed push keeps the pending flag
        }

        private static void PushPop(ModuleWindow win, string view)
        {
            // Skips windows that are gone or have not finished loading.
            if (win is null || !win.Ready) return;
            win.PushJson(App.Services.SnapshotJson(view));
        }

        private void PushSnapshot() => PushAll();

        /// <summary>Called by a pop-out window's WebMessageReceived — runs the same C# action switch as main.</summary>
        public void DispatchFromPop(JsonElement root)
        {
            // A missing kind becomes an empty string before the shared message handler runs.
            var kind = root.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "";
            HandleMessage(kind, root);
        }

        // ============== UNDOCK — sub-window → main cockpit (same as settings "Dock here") ==============
        public void DockModule(string view)
        {
            // Log and cluster have their own close calls, and every other view is set back to
            // "dock". The window registry then forgets the view, and a push refreshes the main
            // deck.
            if (view == "log") App.Services.CloseLogDesk();
            else if (view == "cluster") App.Services.CloseClusterDesk();
            else App.Services.SetModule(view, "dock");
            _dock.Forget(view);
            _dirty = true;
            PushAll();
        }
    }
}
