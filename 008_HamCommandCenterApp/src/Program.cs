/*
 * Starts the desktop app by configuring Avalonia for App with platform detection, the Inter font
 * and trace logging.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace HamCommandCenter.App;

internal sealed class Program
{
    /// <summary>
    /// Runs the main thread as a single-threaded COM apartment, which Windows UI components expect.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
