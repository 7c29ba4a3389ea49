/*
 * Serves the desk over HTTP on the loopback address. Start picks a free port, opens an
 * HttpListener on it and runs an accept loop that hands each request to its own task. Answer
 * routes each request by path to the snapshot, health or command callbacks, to a module's folder,
 * or to the assets folder. Both folder routes go through File, which refuses anything that
 * resolves outside its root. The Func properties are read per request, so a callback left null
 * yields "{}", {"ok":false} or a 404 rather than an error. Dispose cancels the loop and stops the
 * listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HamCommandCenter.Core;

/// <summary>
/// The desk's web server on 127.0.0.1 and a free port: the Assets folder (cockpit.html and what it loads),
/// each module's pages under /modules/{id}/, the snapshot and health JSON, and the command endpoint.
/// Nothing outside those folders is served.
/// </summary>
public sealed class LoopbackDeck : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _assets;
    private readonly CancellationTokenSource _stop = new();

    public string Origin { get; }
    public string CockpitUrl => Origin + "/cockpit.html";

    public Func<string, string?>? ModuleFolder { get; set; }
    public Func<string>? SnapshotProvider { get; set; }
    public Func<string, string>? SnapshotForView { get; set; }
    public Func<string>? HealthProvider { get; set; }
    public Func<string, string>? DeckCommandHandler { get; set; }

    private LoopbackDeck(string assets, int port)
    {
        _assets = Path.GetFullPath(assets);
        Origin = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(Origin + "/");
    }

    public static LoopbackDeck Start(string assetsDir)
    {
        // Binding a TcpListener to port 0 lets the OS choose a free port; it is released right
        // away so the HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var deck = new LoopbackDeck(assetsDir, port);
        deck._listener.Start();
        _ = Task.Run(deck.ServeAsync);
        return deck;
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private async Task Answer(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            // The path is decoded before routing, so both the route checks and File's containment
            // check work on the decoded path.
            var path = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/");
            var view = ctx.Request.QueryString["view"];
            if (path == "/snapshot.json")
                await Send(res, 200, "application/json", view is { Length: > 0 } && SnapshotForView != null
                    ? SnapshotForView(view) : SnapshotProvider?.Invoke() ?? "{}").ConfigureAwait(false);
            else if (path == "/health.json")
                await Send(res, 200, "application/json", HealthProvider?.Invoke() ?? "{}").ConfigureAwait(false);
            else if (path == "/command" && ctx.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                await Send(res, 200, "application/json", DeckCommandHandler?.Invoke(body) ?? """{"ok":false}""").ConfigureAwait(false);
            }
            else if (path.StartsWith("/modules/", StringComparison.Ordinal))
            {
                var rest = path["/modules/".Length..];
                var slash = rest.IndexOf('/');
                // slash > 0 demands a non-empty module id. "/modules/ft8/index.html" gives id
                // "ft8" and file "index.html", while "/modules/ft8" has no second slash and gets a
                // 404.
                var folder = slash > 0 ? ModuleFolder?.Invoke(rest[..slash]) : null;
                await File(res, folder, slash > 0 ? rest[(slash + 1)..] : "").ConfigureAwait(false);
            }
            else await File(res, _assets, path.TrimStart('/')).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Writing the 500 may fail too; that second error is dropped so the request task ends
            // quietly.
            try { await Send(res, 500, "text/plain", e.Message).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>A file under root; 404 for anything that is not inside it.</summary>
    private static async Task File(HttpListenerResponse res, string? root, string relative)
    {
        // An empty relative path, such as a request for "/", gets a 404 rather than anything from
        // the folder itself.
        if (root is null || relative.Length == 0) { await Send(res, 404, "text/plain", "not found").ConfigureAwait(false); return; }
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator keeps a sibling folder from matching: with root /deck/Assets, the
        // path /deck/Assets2/x.js fails the prefix test.
        var inside = full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        if (!inside || !System.IO.File.Exists(full)) { await Send(res, 404, "text/plain", "not found").ConfigureAwait(false); return; }
        res.StatusCode = 200;
        res.ContentType = Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            _ => "application/octet-stream",
        };
        res.Headers["Cache-Control"] = "no-store";
        var bytes = await System.IO.File.ReadAllBytesAsync(full).ConfigureAwait(false);
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        res.Close();
    }

    private static async Task Send(HttpListenerResponse res, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        // Only text types and JSON get a charset suffix, so "text/plain" goes out as "text/plain;
        // charset=utf-8".
        res.ContentType = type.StartsWith("text/", StringComparison.Ordinal) || type == "application/json" ? type + "; charset=utf-8" : type;
        res.Headers["Cache-Control"] = "no-store";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        res.Close();
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
