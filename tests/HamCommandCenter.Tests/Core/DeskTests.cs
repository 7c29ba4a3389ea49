using System.Net;
using System.Net.Http;
using System.Text.Json;
using HamCommandCenter.Core;
using Xunit;

namespace HamCommandCenter.Tests.Core;

/// <summary>The web desk's server and its message routing, as the app wires them.</summary>
public class DeskTests
{
    private sealed class Host : IDeckHost
    {
        public TaskCompletionSource<string> Lookup { get; } = new();
        public List<string> Pages { get; } = [];
        public void OpenHelp() { }
        public void OpenSetup() { }
        public void OpenHamLogSetup(string section) { }
        public void SelectNav(string page) => Pages.Add(page);
        public void SyncPopWindows() { }
        public void Toast(string message) { }
        public void PushLookup(string json) => Lookup.TrySetResult(json);
        public void PushSweep(string json) { }
        public void OnIdentityApplied() { }
        public void AfterOps() { }
        public void PickAdifImport() { }
    }

    [Fact]
    public async Task The_loopback_desk_serves_its_page_and_module_pages_and_nothing_outside_them()
    {
        var root = ConsoleTestRoot.NewDir();
        var assets = Directory.CreateDirectory(Path.Combine(root, "Assets")).FullName;
        File.WriteAllText(Path.Combine(assets, "cockpit.html"), "<title>desk</title>");
        File.WriteAllText(Path.Combine(root, "secret.txt"), "not for the desk");
        var module = Directory.CreateDirectory(Path.Combine(root, "greeter", "ui")).Parent!.FullName;
        File.WriteAllText(Path.Combine(module, "ui", "desk.html"), "<p>hello</p>");

        using var deck = LoopbackDeck.Start(assets);
        deck.ModuleFolder = id => id == "greeter" ? module : null;
        deck.SnapshotProvider = () => """{"station":"EA4ABC"}""";
        deck.DeckCommandHandler = body => body.ToUpperInvariant();
        using var http = new HttpClient();

        Assert.StartsWith("http://127.0.0.1:", deck.Origin);
        Assert.Contains("desk", await http.GetStringAsync(deck.CockpitUrl));
        Assert.Contains("hello", await http.GetStringAsync(deck.Origin + "/modules/greeter/ui/desk.html"));
        Assert.Contains("EA4ABC", await http.GetStringAsync(deck.Origin + "/snapshot.json"));
        var posted = await http.PostAsync(deck.Origin + "/command", new StringContent("""{"kind":"nav"}"""));
        Assert.Equal("""{"KIND":"NAV"}""", await posted.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(deck.Origin + "/%2e%2e/secret.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(deck.Origin + "/modules/greeter/%2e%2e/%2e%2e/secret.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(deck.Origin + "/modules/other/ui/desk.html")).StatusCode);
    }

    [Fact]
    public async Task The_dispatcher_sends_a_lookup_to_the_window_and_refuses_what_it_does_not_know()
    {
        var root = ConsoleTestRoot.NewDir();
        using var core = new CockpitService(Path.Combine(root, "desk.sqlite"));
        var host = new Host();
        var dispatcher = new DeckMessageDispatcher(core, host);

        Assert.Equal("""{"ok":true,"kind":"nav"}""", dispatcher.ExecuteJson("""{"kind":"nav","page":"settings"}"""));
        Assert.Equal(["settings"], host.Pages);
        Assert.Contains("\"ok\":false", dispatcher.ExecuteJson("""{"kind":"warp"}"""));
        Assert.Contains("bad json", dispatcher.ExecuteJson("not json"));

        Assert.True(DeckMessageDispatcher.TryParse("""{"kind":"lookup","call":"EA4ABC"}""", out var lookup));
        Assert.True(dispatcher.Dispatch("lookup", lookup));
        using var answer = JsonDocument.Parse(await host.Lookup.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Contains("EA4ABC", answer.RootElement.GetRawText());
    }
}
