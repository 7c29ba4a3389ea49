/*
 * Runs the real app on Avalonia's headless platform with a throwaway data folder, and drives its
 * main window the way an operator would. HeadlessApp's module initializer points the config
 * folders at a temp root and installs one UI-only module before any test runs. The test applies a
 * station setup through the app's services, opens MainWindow, then checks the station line, the
 * module count, the module rail, the setup page's save and the radio presets. Settle pumps the UI
 * dispatcher after each action so handlers and bindings have run before the next assertion.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using HamCommandCenter.App;
using HamCommandCenter.App.Views;
using Xunit;

namespace HamCommandCenter.App.Tests;

/// <summary>The console's app on Avalonia's headless platform, on a temporary data root.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Runs when the test assembly loads, before the app reads any settings. XDG_CONFIG_HOME covers
    /// Linux and APPDATA covers Windows.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("hcc-app-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        Environment.SetEnvironmentVariable("APPDATA", root);
        // A module the operator installed: a desk with its own page.
        var greeter = Directory.CreateDirectory(Path.Combine(root, "HamCommandCenter", "modules", "greeter")).FullName;
        // The manifest gives the desk page relative to the module folder; the snapshot check below
        // expects it served under /modules/greeter/.
        File.WriteAllText(Path.Combine(greeter, "module.json"), """{ "id": "greeter", "name": "Greeter", "ui": { "desk": "desk.html" } }""");
        File.WriteAllText(Path.Combine(greeter, "desk.html"), "<p>hello</p>");
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<HamCommandCenter.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class ConsoleWindowTests
{
    /// <summary>
    /// Searches the whole logical tree under within and throws with the name when the control is
    /// missing, so a failed lookup names the control instead of surfacing as a null reference.
    /// </summary>
    private static T Named<T>(Control within, string name) where T : Control
        => within.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c.Name == name)
           ?? throw new InvalidOperationException(name + " not found");

    /// <summary>
    /// Raises the Click routed event directly, the event a user's click would deliver to the
    /// button's handlers.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Runs queued dispatcher jobs 20 times, so work that queues further work several rounds deep
    /// finishes before the next assertion.
    /// </summary>
    private static void Settle()
    {
        for (var i = 0; i < 20; i++) Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public async Task The_window_shows_the_station_and_its_setup_saves_a_new_grid()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
        await session.Dispatch(() =>
        {
            var services = HamCommandCenter.App.App.Services!;
            using (var setup = JsonDocument.Parse("""{ "call": "EA4ABC", "grid": "IN80do" }"""))
                Assert.Null(services.ApplySetup(setup.RootElement));

            var window = new MainWindow();
            window.Show();
            Settle();
            // The grid was given as IN80do; the window shows it upper-cased.
            Assert.Equal("EA4ABC · IN80DO", window.FindControl<TextBlock>("StationText")!.Text);
            // The platform's built-in modules (the RX desk, map, log, cluster), the ATR-1000 tool, loaded
            // even while off (rotor, scu and icom ship off), and the installed greeter.
            using (var health = JsonDocument.Parse(services.HealthJson()))
                Assert.Equal(6, health.RootElement.GetProperty("modules").GetInt32());

            // A module's rail button makes it the working module, with its own desk page in the snapshot.
            Click(Assert.IsType<Button>(window.FindControl<StackPanel>("ModeRail")!.Children.Single(b => (string?)b.Tag == "greeter")));
            Settle();
            Assert.Equal("greeter", services.WorkModule);
            using (var snapshot = JsonDocument.Parse(services.SnapshotJson("")))
                Assert.StartsWith("/modules/greeter/desk.html", snapshot.RootElement.GetProperty("modules").GetProperty("ui2").GetProperty("greeter").GetProperty("desk").GetString());

            Click(window.FindControl<Button>("ToolSetup")!);
            Settle();
            var page = Assert.IsType<SettingsPage>(window.FindControl<ContentControl>("PageHost")!.Content);
            var grid = Named<TextBox>(page, "GridBox");
            Assert.Equal("IN80DO", grid.Text);
            // Entered in mixed case; the save is expected to store it upper-cased, as the setup
            // did.
            grid.Text = "JN11ab";
            Click(Named<Button>(page, "SaveButton"));
            Settle();
            Assert.Equal("JN11AB", services.Identity.Grid);

            Named<TabControl>(page, "SetupTabs").SelectedItem = Named<TabItem>(page, "TabRadio");
            Settle();
            // The radio tab's presets are read from the RadioSetup control inside the settings
            // page, after the tab switch has settled.
            var presets = Named<ComboBox>(Named<RadioSetupWindow>(page, "RadioSetup"), "PresetBox");
            Assert.NotEmpty(presets.Items);
            window.Close();
        }, CancellationToken.None);
    }
}
