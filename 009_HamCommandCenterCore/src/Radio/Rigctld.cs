/*
 * Runs a Hamlib rigctld daemon as a child process and builds its command line from rig settings.
 * RigctldArgs.Build turns settings and a model into arguments, and RigctldHost.Start launches the
 * process with them while collecting stdout and stderr into a small rolling buffer.
 * WaitUntilListening then polls the TCP port until the daemon answers, and Stop or Dispose kills
 * the whole process tree. Each Start stops the previous process first. ListenPortIsFree lets a
 * caller test a port before choosing it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace HamCommandCenter.Core.Radio;

/// <summary>Starts, watches and stops one rigctld process, keeping the lines it printed while starting.</summary>
public sealed class RigctldHost(EngineLog log) : IDisposable
{
    /// <summary>
    /// Only the newest 40 non-blank output lines are kept.
    /// </summary>
    private const int KeepLines = 40;
    /// <summary>
    /// Guards both _lines and _process, because the output handlers run on other threads than Start
    /// and Stop.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _lines = [];
    private Process? _process;

    public bool IsRunning
    {
        // No process and an exited process both read as not running.
        get { lock (_gate) return _process is { HasExited: false }; }
    }

    public IReadOnlyList<string> StartupLines
    {
        // A copy, so callers can enumerate it while output keeps arriving.
        get { lock (_gate) return [.. _lines]; }
    }

    public void Start(HamlibInstall install, IReadOnlyList<string> args)
    {
        // Stopping first keeps one daemon per host: a second Start kills the first before
        // launching.
        Stop();
        var psi = new ProcessStartInfo(install.RigctldPath)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
        };
        // ArgumentList passes each value as one argument, so values with spaces need no quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => Keep(e.Data);
        p.ErrorDataReceived += (_, e) => Keep(e.Data);
        // Cleared before the process starts, so the lines of an earlier run don't mix in; the
        // handlers are attached first so the earliest lines are caught.
        lock (_gate) _lines.Clear();
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        log.Write("rigctld pid {0}: {1} {2}", p.Id, install.RigctldPath, string.Join(' ', args));
        // Published only after a successful start; if Start throws, the host holds no process.
        lock (_gate) _process = p;
    }

    private void Keep(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (_gate)
        {
            _lines.Add(line.Trim());
            // When a 41st line arrives, the oldest is dropped and 40 remain.
            if (_lines.Count > KeepLines) _lines.RemoveAt(0);
        }
    }

    /// <summary>Waits until the daemon accepts a TCP connection; false when it exits or the time runs out.</summary>
    public bool WaitUntilListening(string host, int port, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        // Each round tries one connect for up to 500 ms and then sleeps 150 ms; a refused connect
        // throws and is swallowed. A daemon that exits ends the wait early with false.
        while (DateTime.UtcNow < end)
        {
            if (!IsRunning) return false;
            try
            {
                using var c = new TcpClient();
                if (c.ConnectAsync(host, port).Wait(500) && c.Connected) return true;
            }
            catch { }
            Thread.Sleep(150);
        }
        return false;
    }

    public void Stop()
    {
        Process? p;
        // Taking and clearing the field under the lock means two concurrent Stop calls never
        // handle the same process twice.
        lock (_gate) { p = _process; _process = null; }
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                // Errors while killing, such as the process exiting meanwhile, are ignored; the
                // handle is disposed in every case.
                p.Kill(entireProcessTree: true);
                p.WaitForExit(4000);
            }
        }
        catch { }
        finally { p.Dispose(); }
    }

    public void Dispose() => Stop();

    /// <summary>Whether nothing listens on a TCP port (on any address).</summary>
    public static bool ListenPortIsFree(int port)
    {
        try
        {
            // Binding every address and releasing it at once; a SocketException means the port is
            // already held.
            var l = new TcpListener(IPAddress.Any, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }
}

/// <summary>The rigctld command line for a rig's settings.</summary>
public static class RigctldArgs
{
    /// <summary>
    /// PTT types passed through unchanged; for example "rts" gives "RTS", while "foo" or "" gives
    /// "RIG".
    /// </summary>
    private static readonly string[] Known = ["RIG", "RIGMICDATA", "DTR", "RTS", "PARALLEL", "CM108", "GPIO", "GPION", "NONE"];

    /// <summary>Hamlib's PTT type for a setting: CAT is RIG, VOX and blank-less "none" are NONE, unknown text is RIG.</summary>
    public static string NormalizePtt(string? ptt)
    {
        var p = (ptt ?? "").Trim().ToUpperInvariant();
        if (p.Length == 0 || p == "CAT") return "RIG";
        if (p == "VOX") return "NONE";
        return Known.Contains(p) ? p : "RIG";
    }

    /// <summary>RTS or DTR keying on a serial port of its own.</summary>
    public static bool UsesSeparatePttPort(RigSettings settings) =>
        NormalizePtt(settings.PttType) is "RTS" or "DTR"
        && !string.IsNullOrWhiteSpace(settings.PttPortName)
        && !SerialPorts.SameName(settings.PttPortName, settings.PortName);

    public static IReadOnlyList<string> Build(RigSettings settings, HamlibModel model, int listenPort)
    {
        var inv = CultureInfo.InvariantCulture;
        var args = new List<string> { "-m", model.Id.ToString(inv) };
        // Only models the catalog marks as serial get -r, -s and --set-conf; network rigs get none
        // of them.
        if (HamlibCatalog.NeedsSerialPort(model))
        {
            args.AddRange(["-r", SerialPorts.Normalize(settings.ResolvedPortName), "-s", settings.BaudRate.ToString(inv)]);
            // These five entries are always present: StopBits other than Two map to 1, and an RTS
            // or DTR mode of 0 means OFF while any other value means ON.
            var conf = new List<string>
            {
                "data_bits=" + settings.DataBits.ToString(inv),
                "stop_bits=" + (settings.StopBits == StopBits.Two ? "2" : "1"),
                "serial_parity=" + settings.Parity,
                "rts_state=" + (settings.RtsMode == 0 ? "OFF" : "ON"),
                "dtr_state=" + (settings.DtrMode == 0 ? "OFF" : "ON"),
            };
            // Zero or negative timing values are left out of the list.
            if (settings.WriteDelayMs > 0) conf.Add("write_delay=" + settings.WriteDelayMs.ToString(inv));
            if (settings.PostWriteDelayMs > 0) conf.Add("post_write_delay=" + settings.PostWriteDelayMs.ToString(inv));
            if (settings.TimeoutMs > 0) conf.Add("timeout=" + settings.TimeoutMs.ToString(inv));
            if (settings.Retry > 0) conf.Add("retry=" + settings.Retry.ToString(inv));
            if (settings.AutoPowerOn) conf.Add("auto_power_on=1");
            // All pairs become one argument, e.g.
            // "--set-conf=data_bits=8,stop_bits=1,...,rts_state=OFF,dtr_state=OFF".
            args.Add("--set-conf=" + string.Join(',', conf));
        }
        // Two hex digits with a 0x prefix; for example, 148 gives "0x94".
        if (settings.CivAddress > 0 && HamlibCatalog.UsesCivAddress(model))
            args.AddRange(["-c", "0x" + settings.CivAddress.ToString("X2", inv)]);
        args.AddRange(["-P", NormalizePtt(settings.PttType)]);
        // -p is added only when RTS or DTR keying uses a port other than the CAT port.
        if (UsesSeparatePttPort(settings)) args.AddRange(["-p", SerialPorts.Normalize(settings.PttPortName!)]);
        // Listen address and port come last, after -m, the serial options, -c and -P.
        args.AddRange(["-T", settings.ResolvedListenAddress, "-t", listenPort.ToString(inv)]);
        return args;
    }
}
