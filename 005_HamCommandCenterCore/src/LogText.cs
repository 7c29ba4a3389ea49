using System;

namespace HamCommandCenter.Core;

/// <summary>
/// Engine notices go through the shell's text hook. Until the shell supplies
/// it, the key is the readable fallback.
/// </summary>
public static class LogText
{
    /// <summary>
    /// All engine text goes through the hook, so with no shell it shows raw keys such as
    /// "log.importOk".
    /// </summary>
    public static string T(string key) => LogEngineHost.Text(key, Array.Empty<object?>());

    public static string T(string key, params object?[] args) => LogEngineHost.Text(key, args);
}
