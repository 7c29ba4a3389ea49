using System;
using System.IO;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Keeps the radio's own record: timestamped lines appended to log/radio.log under
/// the data folder, rotated to radio.prev.log once the file passes about half a megabyte.
/// </summary>
public sealed class EngineLog : IDisposable
{
    /// <summary>
    /// 512,000 bytes, so together the two files hold at most about 1 MB.
    /// </summary>
    private const long RotateBytes = 512_000;
    private static readonly object LogGate = new();

    public void Write(string message) => Note(message);
    public void Write(string format, params object[] args) => Note(string.Format(format, args));

    // Best-effort diagnostics: a failing disk must never cost a radio session.
    private static void Note(string message)
    {
        try
        {
            var folder = Path.Combine(AppInfo.DataRoot(), "log");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "radio.log");
            // The size check, rotation and append happen under one lock so two writers in this
            // process cannot rotate twice.
            lock (LogGate)
            {
                if (File.Exists(path) && new FileInfo(path).Length > RotateBytes)
                {
                    var old = Path.Combine(folder, "radio.prev.log");
                    // The old backup is deleted first because File.Move fails when the target
                    // exists; if the move still fails, appending continues in the oversized file.
                    try { File.Delete(old); } catch { }
                    try { File.Move(path, old); } catch { }
                }
                File.AppendAllText(path,
                    $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { /* best-effort diagnostics */ }
    }

    // Nothing to release.
    public void Dispose()
    {
    }
}
