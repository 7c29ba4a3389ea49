using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using SentinelLogBook.Core;
using SentinelLogBook.Host;

namespace SentinelLogBook.Daemon;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Resolve the logbook from THIS executable and pin it as the process root, so
        // assemblies, content files and the logbook always resolve beside the running
        // binary. Env vars are defaults only: an explicit override always wins.
        string root = AppContext.BaseDirectory
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Must precede any relative path use, since later code resolves files against the working
        // directory.
        Directory.SetCurrentDirectory(root);
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SENTINEL_LOGBOOK")))
            Environment.SetEnvironmentVariable("SENTINEL_LOGBOOK", root);
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SENTINEL_LOCAL")))
            Environment.SetEnvironmentVariable("SENTINEL_LOCAL", "1");

        var launch = HostLaunch.Parse(args);
        if (launch.Stop)
        {
            HostControl.TryStopRunningHost();
            return 0;
        }
        // Waits for the prior process to exit before claiming the instance, so it does not find
        // that process still holding the gate.
        if (launch.WaitPid is { } pid)
            HostControl.WaitForPid(pid);

        // Single instance per state root. A second launch surfaces the resident process
        // rather than failing.
        if (!HostControl.TryTakeInstance(out var gate))
        {
            OpenDeskBrowser();
            return 0;
        }
        // Disposing the gate after the host returns frees the instance for the next launch.
        using (gate)
        {
            return await RunConsoleAsync(args);
        }
    }

    private static async Task<int> RunConsoleAsync(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive after Ctrl+C so the host can stop and the
            // instance gate is released.
            e.Cancel = true;
            cts.Cancel();
        };
        try
        {
            await RunHostAsync(args, cts.Token);
            return 0;
        }
        catch (Exception ex)
        {
            // Any host failure becomes exit code 1 instead of an unhandled crash.
            Console.Error.WriteLine("Sentinel LogBook daemon failed: " + ex);
            return 1;
        }
    }

    private static async Task RunHostAsync(string[] args, CancellationToken ct)
    {
        WebApplication app = SentinelHost.Build(args);
        await SentinelHost.StartAsync(app, ct);
        try
        {
            Console.WriteLine(
                "Sentinel LogBook 1.5.74 host listening " + SentinelHost.BindUrl);
            Console.WriteLine("reach " + string.Join(" ", SentinelHost.ListenUrls));
        }
        catch (Exception)
        {
            // stdout may be closed — keep serving.
        }
        try
        {
            // Blocks until Ctrl+C cancels the token or the host's lifetime stops (SIGTERM, --stop); the
            // cancellation is swallowed so the host is stopped in an orderly way below.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, app.Lifetime.ApplicationStopping);
            await Task.Delay(Timeout.Infinite, stop.Token);
        }
        catch (OperationCanceledException)
        {
        }

        // Stops with CancellationToken.None because ct is already cancelled here and would cut the
        // graceful shutdown short.
        await app.StopAsync(CancellationToken.None);
        SentinelHost.ClearAdvertise();
    }

    // Opens the Desk of the resident instance in the default browser.
    private static void OpenDeskBrowser()
    {
        try
        {
            Process.Start(new ProcessStartInfo(
                "http://127.0.0.1:8000") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Best-effort — a headless environment simply skips it.
        }
    }
}
