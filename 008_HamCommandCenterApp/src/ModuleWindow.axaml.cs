using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using HamCommandCenter.Core;

namespace HamCommandCenter.App;

/// <summary>
/// A module window: the same cockpit deck, served by the same local server,
/// opened on the map, log or cluster view.
/// </summary>
public partial class ModuleWindow : Window
{
    private readonly string _view;
    private NativeWebView? _liveWeb;
    private bool _ready;
    private bool _docking;

    public string View => _view;

    public bool Ready => _ready;

    public ModuleWindow() : this("map") { }

    public ModuleWindow(string view)
    {
        // Anything other than exactly "log" or "cluster" becomes "map"; the match is
        // case-sensitive, so "Log" also opens the map.
        _view = view == "log" ? "log" : view == "cluster" ? "cluster" : "map";
        InitializeComponent();
        Title = TitleOf(_view);
        if (_view == "log")
        {
            // The log wants to be read, not glanced at.
            Width = 1240;
            Height = 820;
            MinWidth = 900;
            MinHeight = 560;
        }
        else if (_view == "cluster")
        {
            // The cluster is a table of spots; keep enough width for its columns.
            Width = 1180;
            Height = 760;
            MinWidth = 860;
            MinHeight = 520;
        }
        // Subscribed before navigation starts, so a close during loading is still reported.
        Closed += (_, _) =>
        {
            // Closed by its own X box: let the shell know, so a reopen gets a
            // fresh window instead of finding this dead one.
            if (_docking) return;
            MainWindow.Current?.DockModule(_view);
        };
        MountLiveCockpit();
    }

    private void MountLiveCockpit()
    {
        var web = new NativeWebView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _liveWeb = web;
        Content = _liveWeb;
        DeckWebHost.ConfigureEnvironment(_liveWeb);
        DeckWebHost.LockToDeck(_liveWeb);
        _liveWeb.NavigationCompleted += OnLiveNavigated;
        _liveWeb.WebMessageReceived += OnLiveMessage;
        // The r value changes with every call, so each load gets a distinct URL.
        DeckWebHost.NavigateWhenReady(_liveWeb, () => new Uri(
            App.Deck.CockpitUrl + "?view=" + _view + "&v=3.0.45&r="
            + Environment.TickCount64.ToString()));
    }

    private void OnLiveNavigated(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        // Prefers the view's current source and falls back to the request URI; empty means neither
        // is known.
        var src = _liveWeb?.Source?.AbsoluteUri
                  ?? e.Request?.AbsoluteUri
                  ?? "";
        // Blank pages and pages other than the cockpit leave Ready false, so PushJson drops pushes
        // until the deck itself has loaded.
        if (src.Length == 0 || src.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            return;
        if (!src.Contains("cockpit.html", StringComparison.OrdinalIgnoreCase))
            return;
        _ready = true;
        try
        {
            // The bridge is defined only when missing, so running this again on a later navigation
            // keeps the existing function.
            _liveWeb!.InvokeScript(
                """
                (function(){
                  window.__lorralorHosted = true;
                  if (typeof window.invokeCSharpAction === 'function') return;
                  window.invokeCSharpAction = function(body) {
                    var s = typeof body === 'string' ? body : JSON.stringify(body);
                    try { if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(s); return; } } catch (e) {}
                    try {
                      if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.invokeCSharpAction)
                        window.webkit.messageHandlers.invokeCSharpAction.postMessage(s);
                    } catch (e) {}
                  };
                })();
                """);
        }
        catch
        {
        }
        // Lets the main window send its full state now that this deck can accept it.
        MainWindow.Current?.PushAll();
        return;
    }

    /// <summary>Forwards a deck message from this window to the main window.</summary>
    private void OnLiveMessage(object? sender, WebMessageReceivedEventArgs e)
    {
        // Messages are forwarded only while the view is on the deck page.
        if (_liveWeb is null || !DeckWebHost.IsDeckPage(_liveWeb)) return;
        if (!DeckBridge.TryRead(e.Body, out _, out var j)) return;
        // The copy has to outlive the message, because the forward runs later on the UI thread.
        var copy = j.Clone();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => MainWindow.Current?.DispatchFromPop(copy));
    }

    /// <summary>Hand the window over to the dock: it closes, without asking twice.</summary>
    public void DockingClose()
    {
        // Set before Close so the Closed handler skips the shell callback.
        _docking = true;
        Close();
    }

    public void PushJson(string json)
    {
        // The JSON is pasted into the call as script text, so it must be a valid expression.
        // Pushes that arrive before the deck is ready are dropped, not queued.
        if (!_ready || string.IsNullOrWhiteSpace(json)) return;
        try { _liveWeb?.InvokeScript("HamCommandCenter.apply(" + json + ")"); }
        catch { /* the window is closing — nothing left to refresh */ }
    }

    public void PushScript(string script)
    {
        // Unlike PushJson, this does not wait for Ready.
        if (_liveWeb is null || string.IsNullOrWhiteSpace(script)) return;
        try { _liveWeb.InvokeScript(script); }
        catch { }
    }

    private static string TitleOf(string view) => view switch
    {
        "log" => I18n.T("win.log"),
        "cluster" => I18n.T("win.cluster"),
        _ => I18n.T("win.map"),
    };
}
