using System.Reflection;
using Avalonia.Controls;
using Avalonia.Threading;
using HamCommandCenter.Core;

namespace HamCommandCenter.App
{
    internal static class DeckWebHost
    {
        public static void ConfigureEnvironment(NativeWebView view)
        {
            view.EnvironmentRequested += OnWebEnvironment;

            // When the web content process terminates, navigate back to the same URL to spawn
            // a new one. The event is probed by name.
            try
            {
                // Capture the source synchronously in the event handler.
                view.GetType().GetEvent("WebContentProcessTerminated")?.AddEventHandler(view,
                    new EventHandler((s, _) =>
                    {
                        // Reassigning the same Source spawns a new renderer; a view with no Source
                        // is left as is.
                        if (s is NativeWebView wv && wv.Source is { } uri)
                            Dispatcher.UIThread.Post(() =>
                            {
                                try { wv.Source = uri; } catch { }
                            });
                    }));
            }
            catch { }
        }

        public static void LockToDeck(NativeWebView view)
        {
            // Allow only the Deck origin (plus about:blank and inline data); cancel all
            // other navigation.
            view.NavigationStarted += (_, e) =>
            {
                if (!IsDeckUri(e.Request)) e.Cancel = true;
            };
            // Marking the request handled suppresses the popup entirely rather than opening it
            // externally.
            view.NewWindowRequested += (_, e) => e.Handled = true; // never pop a second window
        }

        public static bool IsDeckUri(Uri uri)
        {
            if (uri is null) return false;
            if (uri.Scheme is "about" or "blob" or "data") return true;
            // Only scheme, host and port are compared, case-insensitively, so any path on the Deck
            // origin passes. An unparsable origin rejects every non-inline URI.
            return Uri.TryCreate(App.Deck.Origin, UriKind.Absolute, out Uri origin)
                && Uri.Compare(uri, origin, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                               StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static bool IsDeckPage(NativeWebView view) => IsDeckUri(view.Source);

        public static void NavigateWhenReady(NativeWebView view, Func<Uri> url)
        {
            int tries = 0;
            void Attempt()
            {
                // Below 8 pixels the view is treated as not yet laid out. At Background priority,
                // 40 tries amount to roughly 40 dispatcher idle passes before giving up silently.
                if (view.Bounds.Width < 8 || view.Bounds.Height < 8)
                {
                    // not laid out yet — re-check later, giving up after 40 tries
                    if (++tries < 40) Dispatcher.UIThread.Post(Attempt, DispatcherPriority.Background);
                    return;
                }
                // The URL factory runs at navigation time, so it sees the Deck origin as it is
                // then.
                try { view.Source = url(); } catch { }
            }
            Dispatcher.UIThread.Post(Attempt, DispatcherPriority.Loaded);
        }

        private static void OnWebEnvironment(object? sender, WebViewEnvironmentRequestedEventArgs args)
        {
            Type environmentArgs = args.GetType();
            // These properties are set by reflection, so platforms lacking them skip each setting.
            environmentArgs.GetProperty("UpgradeKnownHostsToHTTPS")?.SetValue(args, false);
            environmentArgs.GetProperty("ApplicationNameForUserAgent")?.SetValue(args, "HamConsole");
            string browserArgs = DeskAdapt.WebViewArguments();
            // LORRALOR_WEBVIEW_DEBUG=<port>: expose the renderer's remote debugging endpoint.
            // Off by default.
            string dbg = Environment.GetEnvironmentVariable("LORRALOR_WEBVIEW_DEBUG");
            // The port value is appended unvalidated after trimming.
            if (!string.IsNullOrWhiteSpace(dbg)) browserArgs += " --remote-debugging-port=" + dbg.Trim();
            environmentArgs.GetProperty("AdditionalBrowserArguments")?.SetValue(args, browserArgs);
        }
    }
}
