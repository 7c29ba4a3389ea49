/*
 * Looks up a process's full command line by PID through the method each operating system offers.
 * On Linux it reads /proc, on macOS it runs ps, and on Windows it queries WMI. It returns null on
 * any other platform, when nothing is found, or when a lookup throws.
 */
using System.Diagnostics;

namespace HamCommandCenter.Core.Radio;

public static class ProcessCommandLine
{
    public static string? TryGet(int pid)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return TryGetWindows(pid);
            if (OperatingSystem.IsLinux()) return TryGetLinux(pid);
            if (OperatingSystem.IsMacOS()) return TryGetMac(pid);
        }
        catch
        {
            // Caller falls back to an anonymous listener if the command line cannot be read.
        }

        return null;
    }

    private static string? TryGetLinux(int pid)
    {
        var path = "/proc/" + pid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/cmdline";
        if (!File.Exists(path)) return null;

        var text = File.ReadAllBytes(path);
        if (text.Length == 0) return null;

        // Arguments in cmdline end with NUL bytes, so "rigctld\0-m\03073\0" becomes "rigctld -m
        // 3073". Any quoting around arguments that held spaces is lost.
        var args = System.Text.Encoding.UTF8.GetString(text).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        return args.Length > 0 ? string.Join(' ', args) : null;
    }

    private static string? TryGetMac(int pid)
    {
        // "command=" gives the column an empty header, so ps prints only the command line itself.
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "ps",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            ArgumentList = { "-o", "command=", "-p", pid.ToString(System.Globalization.CultureInfo.InvariantCulture) },
        });
        if (proc == null) return null;

        // Output is read to its end before waiting, so ps cannot stall on a full pipe while this
        // side waits for it to exit.
        var output = proc.StandardOutput.ReadToEnd();
        // A ps run that outlasts two seconds is killed and counts as no answer.
        if (!proc.WaitForExit(2000)) { try { proc.Kill(); } catch { } return null; }
        var text = output.Trim();
        return text.Length == 0 ? null : text;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? TryGetWindows(int pid)
    {
        // Process creation is logged quickly, but WMI can miss an arg list that appears a tick later.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var line = QueryWindowsCommandLine(pid);
            if (!string.IsNullOrEmpty(line)) return line;
            // At most three queries with two 120 ms pauses, so the lookup adds about 240 ms of
            // sleep when it finds nothing.
            if (attempt < 2) Thread.Sleep(120);
        }

        return null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? QueryWindowsCommandLine(int pid)
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var collection = searcher.Get();
        foreach (System.Management.ManagementBaseObject mo in collection)
        {
            using (mo)
            {
                // Only the first matching row is read; if the CommandLine value is not a string,
                // the result is null.
                return mo["CommandLine"] as string;
            }
        }

        return null;
    }
}
