/*
 * Holds global hooks that the shell replaces. Their defaults let the core run before it does so:
 * text comes back as its key, data goes under the roaming application-data folder, and band and
 * entity lookups give "". NewIndex has no working default and throws until it is set.
 */
using System;
using System.IO;

namespace HamCommandCenter.Core;

/// <summary>
/// Hooks the app shell sets before using the log engine: paths, UI text,
/// names, defaults and normalisation rules.
/// </summary>
public static class LogEngineHost
{
    /// <summary>
    /// The default ignores its arguments, so LogText.T("log.importOk", 3) gives just
    /// "log.importOk".
    /// </summary>
    public static Func<string, object?[], string> Text { get; set; } = (key, _) => key;

    public static Func<string> DataRootPath { get; set; } =
        () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HamCommandCenter");

    /// <summary>
    /// Calls the delegate each time, so a replaced DataRootPath takes effect at once.
    /// </summary>
    public static string DataRoot() => DataRootPath();

    public static string Name { get; set; } = "Ham Console";

    public static string Version { get; set; } = "0.0.0";

    public static string UserAgent { get; set; } = "HamConsole";

    public static string DefaultUrl { get; set; } = "http://127.0.0.1:8000";

    public static string DefaultKey { get; set; } = "dev-key-change-me";

    public static Func<string, bool> OpenUri { get; set; } = _ => false;

    public static Func<double, string> BandName { get; set; } = _ => "";

    /// <summary>
    /// Band names are lower-cased and modes upper-cased, which keeps comparisons independent of the
    /// source's casing.
    /// </summary>
    public static Func<string, string> NormBand { get; set; } = b => (b ?? "").Trim().ToLowerInvariant();

    public static Func<string, string> NormMode { get; set; } = m => (m ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// A non-blank submode wins: ("MFSK","FT4") gives "FT4", ("SSB","") gives "SSB", and a null
    /// mode with a blank submode gives "".
    /// </summary>
    public static Func<string, string, string> LogMode { get; set; } = (m, sub) =>
        !string.IsNullOrWhiteSpace(sub) ? sub : m ?? "";

    public static Func<string, string> Entity { get; set; } = _ => "";

    /// <summary>Factory for the award index; the shell must set it.</summary>
    public static Func<IAwardIndex> NewIndex { get; set; } =
        () => throw new InvalidOperationException("LogEngineHost.NewIndex is not set");
}
