using System.Diagnostics;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core.Radio;

/// <summary>One rig model of Hamlib's list (<c>rigctl -l</c>).</summary>
public sealed class HamlibModel
{
    public int Id { get; init; }
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string BackendVersion { get; init; } = "";
    /// <summary>Hamlib's maturity word for the backend (Stable, Beta, Alpha, Untested).</summary>
    public string Status { get; init; } = "";

    /// <summary>The model name without a trailing parenthesised note ("FT-891 (modified)" gives "FT-891").</summary>
    public string DisplayModel => Regex.Replace(Model, @"\s*\([^)]*\)\s*$", "").Trim();

    public string DisplayName => Manufacturer.Length == 0 ? DisplayModel : $"{Manufacturer} {DisplayModel}";

    public override string ToString() => $"{DisplayName} ({Id})";
}

/// <summary>A Hamlib installation: the folder of rigctl and rigctld and the version rigctl reports.</summary>
public sealed class HamlibInstall
{
    public required string RigctlPath { get; init; }
    public required string RigctldPath { get; init; }
    /// <summary>The folder the app bundles Hamlib in; "" for a system-wide install, whose daemons the
    /// app only claims by the listen port it gave them.</summary>
    public required string Directory { get; init; }
    public string Version { get; init; } = "";
}

/// <summary>Finds rigctl and rigctld (the bundled folder first, then the PATH) and runs them.</summary>
public static class HamlibLocator
{
    private static readonly object Gate = new();
    private static (bool Done, HamlibInstall? Install) _found;

    private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    public static HamlibInstall? Find()
    {
        lock (Gate)
        {
            if (_found.Done) return _found.Install;
            _found = (true, Locate());
            return _found.Install;
        }
    }

    private static HamlibInstall? Locate()
    {
        var bundled = new[]
        {
            Path.Combine(AppInfo.DataRoot(), "hamlib", "bin"),
            Path.Combine(AppContext.BaseDirectory, "hamlib", "bin"),
        };
        foreach (var dir in bundled)
            if (File.Exists(Path.Combine(dir, Exe("rigctl"))) && File.Exists(Path.Combine(dir, Exe("rigctld"))))
                return Describe(dir, dir);
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            if (File.Exists(Path.Combine(dir, Exe("rigctl"))) && File.Exists(Path.Combine(dir, Exe("rigctld"))))
                return Describe(dir, "");
        return null;
    }

    private static HamlibInstall Describe(string dir, string owned)
    {
        var rigctl = Path.Combine(dir, Exe("rigctl"));
        string version;
        try { version = Regex.Match(Run(rigctl, ["--version"], 5_000), @"\d+(\.\d+)+\S*").Value; }
        catch { version = ""; }
        return new HamlibInstall { RigctlPath = rigctl, RigctldPath = Path.Combine(dir, Exe("rigctld")), Directory = owned, Version = version };
    }

    /// <summary>Runs a Hamlib tool and returns what it printed; throws when it outlives the timeout.</summary>
    public static string Run(string exe, IEnumerable<string> args, int timeoutMs)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start " + exe);
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException($"{Path.GetFileName(exe)} did not finish in {timeoutMs} ms");
        }
        return stdout.Result + stderr.Result;
    }
}
