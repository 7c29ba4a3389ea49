using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// The desk page's messages ({"kind": ..., ...}) to the service or to the window that shows the page.
/// Dispatch runs on the window's thread; what has to wait for the network answers back on that thread.
/// </summary>
public sealed class DeckMessageDispatcher
{
    private readonly CockpitService _core;
    private readonly IDeckHost _host;

    public DeckMessageDispatcher(CockpitService core, IDeckHost host)
    {
        _core = core;
        _host = host;
    }

    /// <summary>False when the body is not a JSON object.</summary>
    public static bool TryParse(string? body, out JsonElement root)
    {
        root = default;
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            root = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>A command posted to the loopback desk: its answer is JSON.</summary>
    public string ExecuteJson(string body)
    {
        if (!TryParse(body, out var root)) return """{"ok":false,"error":"bad json"}""";
        var kind = CockpitService.Js(root, "kind", "");
        var handled = Dispatch(kind, root);
        return JsonSerializer.Serialize(new { ok = handled, kind });
    }

    /// <summary>Routes one message; false when no one takes its kind.</summary>
    public bool Dispatch(string kind, JsonElement root)
    {
        switch ((kind ?? "").Trim().ToLowerInvariant())
        {
            case "radio": _core.ApplyRadioMessage(root); return true;
            case "module": _core.ApplyModuleMessage(root); return true;
            case "update": _core.ApplyUpdateMessage(root); return true;
            case "tune": _core.TuneFromDesk(root); return true;
            case "set-module":
                _core.SetModule(CockpitService.Js(root, "view", ""), CockpitService.Js(root, "how", ""));
                _host.SyncPopWindows();
                return true;
            case "lookup": Lookup(CockpitService.Js(root, "call", "")); return true;
            case "help": _host.OpenHelp(); return true;
            case "setup": _host.OpenSetup(); return true;
            case "hamlog-setup": _host.OpenHamLogSetup(CockpitService.Js(root, "section", "")); return true;
            case "nav": _host.SelectNav(CockpitService.Js(root, "page", "")); return true;
            case "adif-import": _host.PickAdifImport(); return true;
            default: return false;
        }
    }

    private void Lookup(string call)
    {
        var back = SynchronizationContext.Current;
        _ = Task.Run(async () =>
        {
            var entry = await _core.LookupCallAsync(call).ConfigureAwait(false);
            var json = JsonSerializer.Serialize(entry is null ? (object)new { ok = false, call } : new { ok = true, entry }, CockpitService.JsonOptions);
            if (back is null) _host.PushLookup(json);
            else back.Post(_ => _host.PushLookup(json), null);
        });
    }
}
