/*
 * Finds running processes under four rigctl-style names and ends only those that DaemonOwnership
 * accepts, judging each by its executable path, its command line, the install directory and the
 * listen port. After that it polls until the loopback listen port can be bound again. StopAll and
 * StopOwned share this path; they differ only in how long they wait and in whether the install
 * directory may be null.
 */
using System.Net;
using System.Net.Sockets;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Final guard for our daemons: ends every rigctl* process that this install
/// owns, then waits for the listen port to come free.
/// </summary>
public static class DaemonShutdown
{
    private static readonly string[] ProcessNames = ["rigctld", "rigctl", "rigctlsync", "rigctltcp"];

    public static void StopAll(int listenPort = 0, string? installDirectory = null)
    {
        StopProcesses(installDirectory, listenPort);
        if (listenPort > 0)
            WaitPortFree(listenPort, 2500);
    }

    // Only a process that looks like a Hamlib daemon and carries this app's
    // install/port proof may be ended.
    public static void StopOwned(string installDirectory, int listenPort)
    {
        StopProcesses(installDirectory, listenPort);
        if (listenPort > 0)
            WaitPortFree(listenPort, 2000);
    }

    private static void StopProcesses(string? installDirectory, int listenPort)
    {
        foreach (var name in ProcessNames)
        {
            System.Diagnostics.Process[] procs;
            // If the process list for one name cannot be read, only that name is skipped.
            try { procs = System.Diagnostics.Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (var proc in procs)
            {
                // Each Process handle is disposed, whether or not it gets ended.
                using (proc)
                {
                    if (!IsOwned(proc, installDirectory, listenPort)) continue;
                    try
                    {
                        if (!proc.HasExited)
                        {
                            // A process that exits or refuses between the HasExited check and Kill
                            // is passed over silently.
                            proc.Kill(entireProcessTree: true);
                            proc.WaitForExit(4000);
                        }
                    }
                    catch { }
                }
            }
        }
    }

    private static bool IsOwned(System.Diagnostics.Process process, string? installDirectory, int listenPort)
    {
        string? path = null;
        // If MainModule cannot be read, path stays null, and only the "-t port" command-line check
        // can then prove ownership.
        try { path = process.MainModule?.FileName; } catch { }
        var commandLine = ProcessCommandLine.TryGet(process.Id);
        return DaemonOwnership.Owns(path, commandLine, installDirectory ?? "", listenPort);
    }

    private static void WaitPortFree(int port, int timeoutMs)
    {
        // Returns silently when time runs out; for example, 2500 ms with 80 ms pauses allows about
        // 31 checks.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            if (PortFree(port)) return;
            Thread.Sleep(80);
        }
    }

    private static bool PortFree(int port)
    {
        try
        {
            // Binding on loopback succeeds only while nothing else holds the port there.
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch { return false; }
    }
}
