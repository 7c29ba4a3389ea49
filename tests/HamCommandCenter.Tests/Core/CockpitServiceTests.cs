/*
 * Exercises CockpitService end to end, each test on its own folder from ConsoleTestRoot.NewDir.
 * The tests cover modules and their on/off switch across restarts, a module's QSO landing in the
 * local book, setup and snapshots, and the shared PTT's SWR guard. StartAsync takes a user module
 * folder, a program folder and a list of in-process modules. Several database files under one root
 * stand for successive starts, while the module folders carry over between them.
 */
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Core.Modules;
using HamCommandCenter.Modules;
using Xunit;

namespace HamCommandCenter.Tests.Core;

/// <summary>The console's central service as the app creates it, on a temporary data root.</summary>
public class CockpitServiceTests
{
    /// <summary>A desk module that keeps the station it was started on.</summary>
    private sealed class Logger() : DeskModuleBase(ModuleManifest.Parse("""{ "id": "logger", "name": "Logger" }"""))
    {
        /// <summary>
        /// Exposes the base class's station so the test can write a QSO through the same interface
        /// a module uses.
        /// </summary>
        public IStation Station => St;
    }

    /// <summary>
    /// Builds a code-free module folder whose manifest points its desk at ui/desk.html, and returns
    /// the module folder, the parent of ui.
    /// </summary>
    private static string UiModule(string root, string id)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, id, "ui")).Parent!.FullName;
        File.WriteAllText(Path.Combine(dir, "module.json"), $$"""{ "id": "{{id}}", "name": "Greeter", "version": "1.0.0", "ui": { "desk": "ui/desk.html" } }""");
        File.WriteAllText(Path.Combine(dir, "ui", "desk.html"), "<p>hello</p>");
        return dir;
    }

    [Fact]
    public async Task A_ui_only_module_loads_from_its_folder_and_switching_it_off_holds_at_the_next_start()
    {
        var root = ConsoleTestRoot.NewDir();
        var user = Directory.CreateDirectory(Path.Combine(root, "modules")).FullName;
        var program = Directory.CreateDirectory(Path.Combine(root, "program")).FullName;
        var folder = UiModule(user, "greeter");

        using (var core = new CockpitService(Path.Combine(root, "one.sqlite")))
        {
            await core.StartAsync(user, program, []);
            // A folder holding only a manifest and a web desk loads as a WebDeskModule.
            Assert.IsType<WebDeskModule>(core.Modules.Find("greeter"));
            Assert.Equal(folder, core.ModuleFolder("greeter"));
            var row = Assert.Single(core.ModuleCatalog(), e => e.Row.Id == "greeter");
            Assert.True(row.Row.Loaded);

            // Switching off does not unload for this run: the catalog shows the module off and
            // needing a restart.
            core.SetModuleOn("greeter", false);
            Assert.Contains(core.ModuleCatalog(), e => e.Row.Id == "greeter" && !e.On && e.NeedsRestart);
        }

        // A start on a fresh database still sees the switch-off and leaves the module unloaded.
        using (var core = new CockpitService(Path.Combine(root, "two.sqlite")))
        {
            await core.StartAsync(user, program, []);
            Assert.Null(core.Modules.Find("greeter"));
            // Removing a module that is not loaded leaves its folder in place; the next start
            // deletes it and drops it from the catalog.
            core.RemoveModule("greeter");
        }
        Assert.True(Directory.Exists(folder));

        using (var core = new CockpitService(Path.Combine(root, "three.sqlite")))
        {
            await core.StartAsync(user, program, []);
            Assert.DoesNotContain(core.ModuleCatalog(), e => e.Row.Id == "greeter");
        }
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task The_atr_1000_tool_ships_off_and_once_enabled_comes_up_at_the_next_start()
    {
        var root = ConsoleTestRoot.NewDir();
        var user = Path.Combine(root, "modules");
        using (var core = new CockpitService(Path.Combine(root, "one.sqlite")))
        {
            // The built-in tool plugins include the ATR-1000 tool, listed in the catalog but not
            // on, not loaded and not waiting for a restart.
            await core.StartAsync(user, Path.Combine(root, "program"), BuiltinToolModule.Plugins());
            var atr = Assert.Single(core.ModuleCatalog(), e => e.Row.Id == "atr");
            Assert.False(atr.On || atr.Row.Loaded || atr.NeedsRestart || core.AtrModuleOn);

            core.SetModuleOn("atr", true);
            Assert.Contains(core.ModuleCatalog(), e => e.Row.Id == "atr" && e.On && e.NeedsRestart);
        }
        using (var core = new CockpitService(Path.Combine(root, "two.sqlite")))
        {
            await core.StartAsync(user, Path.Combine(root, "program"), BuiltinToolModule.Plugins());
            var atr = Assert.Single(core.ModuleCatalog(), e => e.Row.Id == "atr");
            // Enabled in the previous run, it now comes up on and loaded with no restart pending.
            Assert.True(atr.On && atr.Row.Loaded && !atr.NeedsRestart && core.AtrModuleOn);
        }
    }

    [Fact]
    public async Task A_modules_qso_goes_through_the_log_engine_and_waits_in_the_local_book_while_no_daemon_answers()
    {
        var root = ConsoleTestRoot.NewDir();
        var db = Path.Combine(root, "book.sqlite");
        var logger = new Logger();
        using (var core = new CockpitService(db))
        {
            await core.StartAsync(Path.Combine(root, "modules"), Path.Combine(root, "program"), [logger]);
            // A lower-case call at 14.25 MHz in USB is expected to be stored as EA4ABC on 20M,
            // with mode SSB and submode USB.
            var result = await logger.Station.LogBook.WriteAsync(new QsoDraft
            {
                Call = "ea4abc", FreqHz = 14_250_000, Mode = "USB", RstSent = "59", RstRcvd = "57",
                StartUtc = new DateTimeOffset(2026, 12, 1, 18, 30, 0, TimeSpan.Zero),
            });
            Assert.True(result.Ok, result.Text);
            // After an import the local book is filled from the callbook: the toast says how many.
            Assert.Matches(@"^\d+ \D+$", await core.EnrichLocalLogCallbookAsync());
        }
        using var book = new FieldCache(db);
        // No daemon answers, so the QSO waits in the book as pending, with a non-empty idem key.
        var (idem, fields) = Assert.Single(book.PendingStationQsos(10));
        Assert.False(string.IsNullOrEmpty(idem));
        string Field(string key) => fields.First(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        Assert.Equal(("EA4ABC", "20M", "SSB", "USB"), (Field("call"), Field("band"), Field("mode"), Field("submode")));
    }

    [Fact]
    public async Task The_setup_gives_the_identity_back_and_the_snapshot_carries_it_with_the_desk()
    {
        var root = ConsoleTestRoot.NewDir();
        using var core = new CockpitService(Path.Combine(root, "setup.sqlite"));
        await core.StartAsync(Path.Combine(root, "modules"), Path.Combine(root, "program"), [new Logger()]);
        core.SetModule("work", "logger");

        // A bad setup returns an error text and leaves the identity invalid; a good one returns
        // null and upper-cases call and grid.
        using (var bad = JsonDocument.Parse("""{ "call": "NOT A CALL", "grid": "IN80" }"""))
            Assert.NotNull(core.ApplySetup(bad.RootElement));
        Assert.False(core.Identity.Valid);
        using (var good = JsonDocument.Parse("""{ "call": "ea4abc", "grid": "IN80do", "name": "Ana" }"""))
            Assert.Null(core.ApplySetup(good.RootElement));
        Assert.True(core.Identity.Valid);

        using var setup = JsonDocument.Parse(core.SetupJson());
        var station = setup.RootElement.GetProperty("station");
        Assert.Equal(("EA4ABC", "IN80DO", "Ana"),
            (station.GetProperty("call").GetString(), station.GetProperty("grid").GetString(), station.GetProperty("name").GetString()));

        using var snap = JsonDocument.Parse(core.SnapshotJson());
        var identity = snap.RootElement.GetProperty("identity");
        Assert.Equal("EA4ABC", identity.GetProperty("call").GetString());
        Assert.Equal(8, identity.GetProperty("geo").GetArrayLength());
        Assert.Equal("logger", snap.RootElement.GetProperty("desk").GetProperty("work").GetString());
        // The snapshot right after switching on is discarded; the next one, with nothing changed
        // in between, comes back as {"same":true}.
        core.UseIncrementalSnapshots(true);
        core.SnapshotJson();
        Assert.Equal("""{"same":true}""", core.SnapshotJson());
    }

    [Fact]
    public async Task The_shared_ptt_drops_a_transmission_whose_swr_stays_past_the_limit()
    {
        var keyed = new List<bool>();
        // Records every key on/off. The three other delegates return true, 14 074 000 and true on
        // every call.
        var ptt = new PttArbiter(on => { lock (keyed) keyed.Add(on); return Task.FromResult(""); },
            () => true, () => 14_074_000, hz => true)
        {
            // The reading is 4.5, stamped with the current tick, against a limit of 2.0. The
            // arbiter should key, then drop the transmission and report it through Dropped.
            Swr = () => new PttArbiter.SwrReading(4.5, Environment.TickCount64),
            SwrLimit = () => 2.0,
        };
        var dropped = new TaskCompletionSource<string>();
        ptt.Dropped += (owner, reason) => dropped.TrySetResult(owner + ": " + reason);

        // Success is an empty or null text. The 30 s hold far outlasts the 10 s wait for the drop,
        // so the drop has to come from the SWR guard.
        Assert.True(string.IsNullOrEmpty(await ptt.KeyAsync("ft8", TimeSpan.FromSeconds(30))));
        var why = await dropped.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.StartsWith("ft8", why);
        Assert.Null(ptt.Owner);
        // The first two key calls are on, then off, and the drop has cleared the owner.
        lock (keyed) Assert.Equal(new[] { true, false }, keyed.Take(2));
    }
}
