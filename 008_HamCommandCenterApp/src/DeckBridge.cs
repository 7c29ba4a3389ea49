/*
 * Gives page script a way to message the host: the injected script defines invokeCSharpAction,
 * which turns non-string bodies into JSON and posts them over the WebView2 channel or, failing
 * that, the WebKit handler. TryRead then parses each incoming body and reads its kind.
 */
using System.Text.Json;
using HamCommandCenter.Core;

namespace HamCommandCenter.App
{
    internal static class DeckBridge
    {
        /// <summary>
        /// The early return keeps any existing invokeCSharpAction, so injecting twice does not
        /// replace it; the hosted flag is set either way.
        /// </summary>
        public const string InjectScript = @"(function(){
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
})();";

        public static bool TryRead(string body, out string kind, out JsonElement root)
        {
            // Both outputs are set before parsing, so a false return leaves kind empty and root
            // default.
            kind = "";
            root = default;
            if (!DeckMessageDispatcher.TryParse(body, out root)) return false;
            // A missing kind property or a JSON null kind gives an empty string, and the method
            // still returns true.
            kind = root.TryGetProperty("kind", out JsonElement k) ? k.GetString() ?? "" : "";
            return true;
        }
    }
}
