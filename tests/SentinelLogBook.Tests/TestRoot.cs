using System.Runtime.CompilerServices;

namespace SentinelLogBook.Tests;

/// <summary>Points the logbook's runtime root (SENTINEL_LOGBOOK) at a fresh temporary folder for the whole test run,
/// in station mode (SENTINEL_LOCAL=1) as the daemon runs.</summary>
internal static class TestRoot
{
    public static string Path { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Path = Directory.CreateTempSubdirectory("slb-tests-").FullName;
        Environment.SetEnvironmentVariable("SENTINEL_LOGBOOK", Path);
        Environment.SetEnvironmentVariable("SENTINEL_LOCAL", "1");
    }

    /// <summary>A new empty file path under the root for one test's own log.</summary>
    public static string NewDb() => System.IO.Path.Combine(Path, Guid.NewGuid().ToString("N") + ".db");
}
