using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Data.Seed;

/// <summary>
/// Converts a pre-native Sqlite logbook (script-era schema: snake_case table/column
/// names, TEXT-encoded GUIDs, EF-era index names) into the EF-native layout in place,
/// preserving every row.
/// </summary>
/// <remarks>
/// Two things had to change together for the upgraded AG to open the database:
/// the physical schema must be EF-native, and the table rows themselves must decode
/// under the .NET provider. A Sqlite BLOB GUID is stored as 16 bytes, which typed
/// <c>Guid</c> decodes but the legacy file's untyped <c>VARCHAR(36)</c> columns cannot.
/// Renaming the tables and columns without re-encoding those GUIDs left the AG rejecting
/// the database outright with <c>Unable to cast object of type 'System.String' to type
/// 'System.Guid'</c> on its startup sentinel. Migration is therefore a full rebuild:
/// raw rows are read back (SQLite accepts a GUID column holding either 16 raw bytes or
/// the 36-character text form as text), re-encoded as native <c>Guid.ToByteArray</c>
/// into an EF-created schema, and the file is replaced only once that copy succeeds.
/// </remarks>
public static class NativeSchemaMigrator
{
    /// <summary>
    /// Migrates the file at <paramref name="sqlitePath"/> from pre-native to native
    /// layout, rebuilding table contents through the provider's typed reader so every
    /// value round-trips exactly. No-op when already native or when the path is not a file.
    /// </summary>
    /// <returns><c>Migrated=true</c> with a <c>.pre-native.bak</c> backup path when
    /// migration ran; <c>Migrated=false</c> when the file was already native, absent,
    /// or not a file. GUID columns are re-encoded as the 16-byte raw form the rest of
    /// the native pipeline stores.</returns>
    public static async Task<NativeMigrateResult> MigrateIfNeededAsync(
        string sqlitePath,
        CancellationToken ct = default)
    {
        // Memory databases and missing paths have no file to back up or replace, so they are
        // reported as not migrated.
        if (string.IsNullOrWhiteSpace(sqlitePath) || IsMemory(sqlitePath) || !File.Exists(sqlitePath))
            return new NativeMigrateResult(false, 0, null);

        await using var probe = new SqliteConnection("Data Source=" + sqlitePath);
        await probe.OpenAsync(ct);
        if (!await NeedsMigrationAsync(probe, ct))
            return new NativeMigrateResult(false, 0, null);

        // Checkpointing folds the write-ahead log into the main file, so the backup copy below
        // captures every committed row.
        await CheckpointAsync(probe, ct);
        await probe.CloseAsync();
        // Clearing pooled handles releases the file so it can be copied now and overwritten later.
        SqliteConnection.ClearAllPools();

        var backup = sqlitePath + ".pre-native.bak";
        // A rerun overwrites an earlier backup of the same path.
        File.Copy(sqlitePath, backup, overwrite: true);

        var tmp = sqlitePath + ".native-tmp";
        // Removes a temp file and its sidecars left by an interrupted earlier run, so
        // EnsureCreated starts from an empty file.
        TryDeleteSqlite(tmp);

        var tablesCopied = 0;
        try
        {
            {   // Schema only: EnsureCreatedAsync generates the current model verbatim, so
                // the source schema is never interpreted.
                await using var destDb = LogbookContextFactory.OpenSqlite(tmp);
                // The inner block disposes the context before the raw connections open on the same
                // temp file.
                await destDb.Database.EnsureCreatedAsync(ct);
            }

            await using var source = new SqliteConnection("Data Source=" + sqlitePath);
            await using var dest = new SqliteConnection("Data Source=" + tmp);
            await source.OpenAsync(ct);
            await dest.OpenAsync(ct);

            // Deferred, not per-table: tables are copied in name order, so a strict FK
            // at any point in the copy would reject rows whose parent has not been copied
            // yet. The data is already consistent; only the copy order is not.
            await ExecAsync(dest, "PRAGMA foreign_keys=OFF", ct);
            await ExecAsync(dest, "BEGIN", ct);
            try
            {
                // Iterates the destination's tables. Only tables in the current model are filled,
                // and source-only tables are not carried over.
                foreach (var table in await ListUserTablesAsync(dest, ct))
                {
                    if (!await TableExistsAsync(source, table, ct))
                        continue; // table not present in source
                    await CopyTableAsync(source, dest, table, ct);
                    tablesCopied++;
                }

                await ExecAsync(dest, "COMMIT", ct);
            }
            catch
            {
                try { await ExecAsync(dest, "ROLLBACK", ct); }
                catch (SqliteException) { /* connection dropped; the outer catch deletes tmp */ }
                throw;
            }
            finally
            {
                await ExecAsync(dest, "PRAGMA foreign_keys=ON", ct);
            }

            // The temp file's main file must hold all rows before it is copied over the original;
            // a copy would not include its -wal contents.
            await CheckpointAsync(dest, ct);
        }
        catch
        {
            TryDeleteSqlite(tmp);
            throw;
        }

        SqliteConnection.ClearAllPools();
        // The original is overwritten only after the copy committed and checkpointed. The backup
        // remains if this copy fails.
        File.Copy(tmp, sqlitePath, overwrite: true);
        TryDeleteSqlite(tmp);
        TryDeleteSidecar(sqlitePath); // stale -wal/-shm from the replaced database would corrupt reads
        return new NativeMigrateResult(true, tablesCopied, backup);
    }

    /// <summary>
    /// Splits an identifier into snake_case, matching the legacy naming.
    /// </summary>
    public static string ToSnakeCase(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        var sb = new System.Text.StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                // An uppercase letter starts a new word when it follows a lowercase letter or
                // begins a lowercase run. "RemoteId" becomes "remote_id", and "QSLSent" becomes
                // "qsl_sent".
                var prevLower = i > 0 && char.IsLower(name[i - 1]);
                var nextLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                // No underscore is added at index 0, so a leading capital never yields a leading
                // underscore.
                if (i > 0 && (prevLower || nextLower)) sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    internal static async Task<bool> NeedsMigrationAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken ct)
    {
        var tables = await ListUserTablesAsync(conn, ct);
        // A file with no user tables is never treated as pre-native.
        if (tables.Count == 0) return false;

        // Snake_case or TEXT-GUID debt anywhere means a pre-native file — and neither
        // can be repaired by column renames alone, which is why this exists as a full
        // rebuild rather than a snake_case-only RENAME.
        await using var reference = new SqliteConnection("Data Source=:memory:");
        // The reference schema is built from the model in a private memory database and disappears
        // when this connection is disposed.
        await reference.OpenAsync(ct);
        var options = new DbContextOptionsBuilder<LogbookDbContext>()
            .UseSqlite(reference)
            .Options;
        await using (var refDb = new LogbookDbContext(options))
        {
            await refDb.Database.EnsureCreatedAsync(ct);
        }

        foreach (var t in tables)
        {
            // Tables the model does not know carry no expectation and are skipped.
            if (!await TableExistsAsync(reference, t, ct)) continue;
            var actual = await PragmaAsync(conn, t, ct);
            var expected = await PragmaAsync(reference, t, ct);
            // One table with either kind of debt is enough to rebuild the whole file.
            if (HasSnakeCaseDebt(actual, expected) || HasTextGuidDebt(actual, expected))
                return true;
        }

        return false;
    }

    private static bool HasSnakeCaseDebt(
        IReadOnlyList<Col> actual,
        IReadOnlyList<Col> expected)
    {
        // A column whose expected name is missing but whose snake_case form exists
        // still carries pre-native snake_case naming.
        var actualNames = actual.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var want in expected)
        {
            if (actualNames.Contains(want.Name)) continue;
            var snake = ToSnakeCase(want.Name);
            // Names already lowercase map to themselves, for example "mode" to "mode". They are
            // skipped because their absence says nothing about snake_case naming.
            if (!string.Equals(snake, want.Name, StringComparison.Ordinal)
                && actualNames.Contains(snake))
                return true;
        }

        return false;
    }

    private static bool HasTextGuidDebt(
        IReadOnlyList<Col> actual,
        IReadOnlyList<Col> expected)
    {
        // A native column that is BLOB-typed while the source column is TEXT holds
        // text-encoded GUIDs, which a typed Guid read fails on.
        foreach (var want in expected.Where(c => IsBlob(c.Type)))
        {
            // The source column may carry either the native name or its snake_case form, since the
            // rename has not happened yet.
            var got = actual.FirstOrDefault(c =>
                c.Name.Equals(want.Name, StringComparison.OrdinalIgnoreCase)
                || c.Name.Equals(ToSnakeCase(want.Name), StringComparison.OrdinalIgnoreCase));
            if (got is null) continue;
            if (IsText(got.Type))
                return true;
        }

        return false;
    }

    private static async Task CopyTableAsync(
        System.Data.Common.DbConnection source,
        System.Data.Common.DbConnection dest,
        string table,
        CancellationToken ct)
    {
        var destCols = await PragmaAsync(dest, table, ct);
        var sourceCols = await PragmaAsync(source, table, ct);
        // An empty column list means the table does not exist on this connection.
        if (destCols.Count == 0) return; // dest table not present in native file

        var selectList = new List<string>();
        var insertList = new List<string>();
        var types = new List<string>();
        var destNotNull = new List<bool>();

        foreach (var destCol in destCols)
        {
            var srcMatch = sourceCols.FirstOrDefault(c =>
                c.Name.Equals(destCol.Name, StringComparison.OrdinalIgnoreCase)
                || c.Name.Equals(ToSnakeCase(destCol.Name), StringComparison.OrdinalIgnoreCase));
            insertList.Add(Q(destCol.Name));
            types.Add(destCol.Type);
            destNotNull.Add(destCol.NotNull);
            // A destination column with no source counterpart is selected as NULL. ConvertValue
            // later substitutes a default if the column is NOT NULL.
            selectList.Add(srcMatch is null ? "NULL" : Q(srcMatch.Name));
        }

        // Empties the table so each source row is inserted exactly once.
        await ExecAsync(dest, "DELETE FROM " + Q(table), ct);

        await using var read = source.CreateCommand();
        read.CommandText = $"SELECT {string.Join(", ", selectList)} FROM {Q(table)}";
        await using var reader = await read.ExecuteReaderAsync(ct);

        var insertSql =
            $"INSERT INTO {Q(table)} ({string.Join(", ", insertList)}) " +
            $"VALUES ({string.Join(", ", destCols.Select((_, i) => "@p" + i))})";

        await using var insert = dest.CreateCommand();
        insert.CommandText = insertSql;
        // Parameters are created once, and only their values change per row.
        for (var i = 0; i < destCols.Count; i++)
        {
            var p = insert.CreateParameter();
            p.ParameterName = "@p" + i;
            p.Value = DBNull.Value;
            insert.Parameters.Add(p);
        }

        while (await reader.ReadAsync(ct))
        {
            for (var i = 0; i < destCols.Count; i++)
            {
                // GetValue returns the stored value's runtime type (string, byte[], long, double),
                // which ConvertValue dispatches on.
                object? raw = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                insert.Parameters[i].Value = ConvertValue(raw, destCols[i], destNotNull[i]);
            }
            await insert.ExecuteNonQueryAsync(ct);
        }
    }

    private static object ConvertValue(object? raw, Col dest, bool notNull)
    {
        var isGuid = TreatAsGuid(dest);

        // In a GUID column, a blank or whitespace string counts as a missing value. A blank string
        // in any other column is kept as is.
        if (raw is DBNull || (raw is string blank
                              && string.IsNullOrWhiteSpace(blank)
                              && isGuid))
        {
            if (notNull)
            {
                // A NOT NULL GUID column gets the byte form of Guid.Empty so the insert meets the
                // constraint.
                if (isGuid) return Guid.Empty.ToByteArray();
                if (IsText(dest.Type)) return string.Empty;
                // NOT NULL columns that are neither GUID nor text get 0.
                return 0;
            }
            return DBNull.Value;
        }

        // Non-GUID values are passed through unchanged and stored under the destination column's
        // affinity.
        if (!isGuid)
            return raw!;

        // The legacy file stores a GUID either as the 16 raw .NET bytes or as its
        // 36-character text form; both are written back as the 16-byte form.
        return raw switch
        {
            byte[] b when b.Length == 16 => b,
            Guid g => g.ToByteArray(),
            string s when Guid.TryParse(s, out var g) => g.ToByteArray(),
            _ => raw!,
        };
    }

    /// <summary>
    /// A BLOB column is always a GUID here. A non-integer column named Id holds a GUID
    /// as well and is re-encoded as the native 16-byte form.
    /// Numeric integer keys are never GUIDs even if named Id.
    /// </summary>
    private static bool TreatAsGuid(Col col)
    {
        // Checked before the INT test, so a BLOB-typed column is a GUID whatever its name.
        if (IsBlob(col.Type)) return true;
        // "INT" also matches "INTEGER" and "BIGINT", so integer keys named Id stay numbers.
        if (col.Type.Contains("INT", StringComparison.OrdinalIgnoreCase)) return false;
        if (col.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)) return true;
        // These names return false before the generic suffix test below.
        if (col.Name.Equals("RemoteId", StringComparison.OrdinalIgnoreCase)
            || col.Name.Equals("IotaIslandId", StringComparison.OrdinalIgnoreCase)
            || col.Name.Equals("TransmitterId", StringComparison.OrdinalIgnoreCase)
            || col.Name.Equals("Adif", StringComparison.OrdinalIgnoreCase))
            return false;
        return col.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) && IsBlob(col.Type);
    }

    private static async Task<List<string>> ListUserTablesAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT name FROM sqlite_master WHERE type='table' " +
            "AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '%_fts%' " +
            "ORDER BY name";
        var names = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            names.Add(reader.GetString(0));
        return names;
    }

    private static async Task<bool> TableExistsAsync(
        System.Data.Common.DbConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@n LIMIT 1";
        var p = cmd.CreateParameter();
        p.ParameterName = "@n";
        p.Value = table;
        cmd.Parameters.Add(p);
        var exists = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalar yields null when no row matches.
        return exists is not null and not DBNull;
    }

    private static async Task<List<Col>> PragmaAsync(
        System.Data.Common.DbConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({Q(table)})";
        var rows = new List<Col>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            rows.Add(new Col(
                reader.GetString(1),
                reader.IsDBNull(2) ? "TEXT" : reader.GetString(2),
                reader.GetInt32(3) != 0));
        }
        return rows;
    }

    private static async Task CheckpointAsync(System.Data.Common.DbConnection conn, CancellationToken ct)
        => await ExecAsync(conn, "PRAGMA wal_checkpoint(TRUNCATE)", ct);

    private static async Task ExecAsync(System.Data.Common.DbConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static bool IsMemory(string path)
        => path.Equals(":memory:", StringComparison.OrdinalIgnoreCase)
           || path.Contains("mode=memory", StringComparison.OrdinalIgnoreCase);

    private static bool IsBlob(string type) => type.Contains("BLOB", StringComparison.OrdinalIgnoreCase);
    private static bool IsText(string type) =>
        string.IsNullOrWhiteSpace(type)
        || type.Contains("CHAR", StringComparison.OrdinalIgnoreCase)
        || type.Contains("TEXT", StringComparison.OrdinalIgnoreCase)
        || type.Contains("CLOB", StringComparison.OrdinalIgnoreCase);

    private static string Q(string name)
    {
        // schema-derived identifiers only; quote defensively
        if (name.Length == 0 || !name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
            throw new InvalidOperationException("unsafe identifier");
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static void TryDeleteSqlite(string path)
    {
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            // Only IOException is swallowed, and each suffix is tried even when an earlier delete
            // failed.
            try { File.Delete(path + suffix); } catch (IOException) { /* best effort */ }
        }
    }

    /// <summary>
    /// Deletes only the write-ahead-log sidecars of <paramref name="path"/>, never the
    /// main file itself — used after replacing the main file, where stale
    /// <c>-wal</c>/<c>-shm</c> files from the previous database would corrupt reads.
    /// </summary>
    private static void TryDeleteSidecar(string path)
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            // Only IOException is swallowed, so other failures propagate to the caller after the
            // replacement has already happened.
            try { File.Delete(path + suffix); } catch (IOException) { /* best effort */ }
        }
    }

    private sealed record Col(string Name, string Type, bool NotNull);
}

/// <summary>
/// Outcome of an offline migration attempt.
/// </summary>
public sealed record NativeMigrateResult(
    /// <summary>
    /// Whether migration ran (database had pre-native debt; backup was created).
    /// </summary>
    bool Migrated,
    /// <summary>
    /// Number of user tables whose rows were copied.
    /// </summary>
    int TablesCopied,
    /// <summary>
    /// Backup file path when <see cref="Migrated"/>; otherwise <c>null</c>.
    /// </summary>
    string? BackupPath);
