using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace SentinelLogBook.Data.Vault;

/// <summary>File-level work on a SQLite log: consistent copies of a live file, checks and upkeep.</summary>
public static class SqliteVault
{
    private static SqliteConnection Open(string path, SqliteOpenMode mode) =>
        new(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());

    /// <summary>Copies a database that may be in use through SQLite's online backup, so the copy is consistent.</summary>
    public static async Task CopyOnlineAsync(string sourcePath, string destinationPath, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        if (File.Exists(destinationPath)) File.Delete(destinationPath);
        await using var source = Open(sourcePath, SqliteOpenMode.ReadOnly);
        await using var destination = Open(destinationPath, SqliteOpenMode.ReadWriteCreate);
        await source.OpenAsync(ct);
        await destination.OpenAsync(ct);
        source.BackupDatabase(destination);
    }

    /// <summary>PRAGMA integrity_check: "ok" for a sound file, else what SQLite reports.</summary>
    public static async Task<string> IntegrityCheckAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return "missing file";
        try
        {
            await using var conn = Open(path, SqliteOpenMode.ReadOnly);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check";
            var lines = new List<string>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) lines.Add(reader.GetString(0));
            return string.Join("; ", lines);
        }
        catch (SqliteException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Checkpoints the WAL, refreshes the planner statistics and compacts the file; returns the steps taken.</summary>
    public static async Task<IReadOnlyList<string>> OptimizeAsync(string path, CancellationToken ct = default)
    {
        var steps = new List<string>();
        var before = new FileInfo(path).Length;
        await using (var conn = Open(path, SqliteOpenMode.ReadWrite))
        {
            await conn.OpenAsync(ct);
            foreach (var sql in new[] { "PRAGMA wal_checkpoint(TRUNCATE)", "ANALYZE", "PRAGMA optimize", "VACUUM" })
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync(ct);
                steps.Add(sql);
            }
        }
        steps.Add($"size {before} -> {new FileInfo(path).Length} bytes");
        return steps;
    }

    /// <summary>Lowercase hex SHA-256 of a file.</summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
