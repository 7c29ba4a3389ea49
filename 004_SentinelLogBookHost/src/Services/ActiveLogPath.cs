/*
 * Picks the SQLite connection string for the current work: a background operator's path wins, then
 * a path stored on the HTTP request, then the station desk's path, and otherwise the registry's
 * active database.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

public sealed class ActiveLogPath(IHttpContextAccessor http, StationDesk desk, LogRegistry registry, SettingsStore settings)
{
    public string ConnectionString()
    {
        // Runs before any branch, so it happens even when an override path wins.
        registry.Ensure(settings.Current.DatabaseUrl);
        var background = BackgroundOperator.Value?.SqlitePath;
        if (!string.IsNullOrEmpty(background))
            return Sqlite(background);

        var itemPath = http.HttpContext?.Items["sentinel.logPath"] as string;
        if (!string.IsNullOrWhiteSpace(itemPath))
            return Sqlite(itemPath);

        if (!string.IsNullOrWhiteSpace(desk.SqlitePath))
            return Sqlite(desk.SqlitePath);

        return registry.ActiveSqliteConnectionString();
    }

    private static string Sqlite(string path)
    {
        // The full path ensures a bare file name still yields a parent directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return $"Data Source={path};Foreign Keys=True;Default Timeout=60";
    }
}
