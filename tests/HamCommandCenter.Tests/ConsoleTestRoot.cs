using System.Runtime.CompilerServices;

namespace HamCommandCenter.Tests;

/// <summary>Points the console's data root (the user's application-data folder) at a fresh temporary folder for the
/// whole run, so no test touches a real station's settings or log.</summary>
internal static class ConsoleTestRoot
{
    public static string Path { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Path = Directory.CreateTempSubdirectory("hcc-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
        Environment.SetEnvironmentVariable("APPDATA", Path);
    }

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A new empty folder under the root for one test.</summary>
    public static string NewDir() => Directory.CreateDirectory(System.IO.Path.Combine(Path, Guid.NewGuid().ToString("N"))).FullName;
}
