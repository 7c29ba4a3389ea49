/*
 * Starts a CockpitService over the bundled module roots and blocks until it is running, then
 * starts a LoopbackDeck on the Assets folder beside the executable and lets it look up module
 * folders through the service. It then opens the main window and, under a desktop lifetime only,
 * disposes both on exit.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using HamCommandCenter.Core;
using AvaloniaApp = Avalonia.Application;

namespace HamCommandCenter.App;

public partial class App : AvaloniaApp
{
    public static CockpitService? Services { get; private set; }

    public static LoopbackDeck? Deck { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Services = new CockpitService();
        var services = Services;
        // Running StartAsync on the thread pool keeps its continuations off the UI context while
        // this method blocks waiting for it.
        Task.Run(() => services.StartAsync(
            BundledModules.UserRoot(),
            BundledModules.ProgramRoot(),
            BundledModules.All())).GetAwaiter().GetResult();

        Deck = LoopbackDeck.Start(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Assets")));
        Deck.ModuleFolder = id => services.ModuleFolder(id);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // Other lifetimes register no exit handler, so they never dispose the service or the
            // deck.
            desktop.Exit += (_, _) =>
            {
                Services.Dispose();
                Deck.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
