using System.Diagnostics;
using System.Globalization;
using SentinelLogBook.Core;

namespace SentinelLogBook.Host;

/// <summary>
/// One daemon per state root. The running daemon holds runtime/host.lock open exclusively and
/// advertises itself in runtime/host.url (the URL it serves) and runtime/host.pid (its process id);
/// the console reads those two files.
/// </summary>
public static class HostControl
{
    public static string LockFile => Path.Combine(RuntimePaths.RuntimeDir, "host.lock");
    public static string UrlFile => Path.Combine(RuntimePaths.RuntimeDir, "host.url");
    public static string PidFile => Path.Combine(RuntimePaths.RuntimeDir, "host.pid");

    /// <summary>Takes the instance lock of this state root; false while another daemon holds it.</summary>
    public static bool TryTakeInstance(out IDisposable gate)
    {
        RuntimePaths.EnsureRuntime();
        try
        {
            gate = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            gate = new MemoryStream();
            return false;
        }
    }

    /// <summary>The process id the running daemon advertised, if the file holds one.</summary>
    public static int? ReadPid() =>
        File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
            ? pid : null;

    /// <summary>Stops the daemon this state root advertises and clears its files; false when none runs.</summary>
    public static bool TryStopRunningHost()
    {
        // Only a held lock proves a daemon runs here; a stale pid file alone stops nothing.
        if (TryTakeInstance(out var gate))
        {
            gate.Dispose();
            SentinelHost.ClearAdvertise();
            return false;
        }
        gate.Dispose();
        if (ReadPid() is not { } pid || pid == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill();
            process.WaitForExit(10_000);
        }
        catch (ArgumentException)
        {
            // The advertised process is already gone.
        }
        SentinelHost.ClearAdvertise();
        return true;
    }

    /// <summary>Blocks until the process exits (returns at once when it is not running).</summary>
    public static void WaitForPid(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit();
        }
        catch (ArgumentException)
        {
        }
    }
}
