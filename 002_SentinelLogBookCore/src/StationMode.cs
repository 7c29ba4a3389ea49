namespace SentinelLogBook.Core;

/// <summary>Station mode: the daemon runs beside one station's console (SENTINEL_LOCAL=1), bound to loopback.</summary>
public static class StationMode
{
    public static bool Enabled =>
        Environment.GetEnvironmentVariable("SENTINEL_LOCAL")?.Trim() is "1" or "true" or "TRUE" or "True" or "yes";
}
