using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Data.Seed;

/// <summary>
/// Idempotent probe run at startup. It decides whether the account store has
/// the onboarding shape yet: account_orgs, account_registration_requests,
/// account_password_resets, account_devices, account_saved_searches,
/// installation_profiles and the other tables in NewTables, plus
/// account_users.OrgId/IsSuperAdmin/Email/PendingEmail*, account_logs.Disabled
/// and installation_profiles.Apns*.
/// If the shape is incomplete, the additions are made with ADDITIVE DDL only.
/// Missing tables and their indexes are copied from a disposable EnsureCreated
/// reference schema, and missing columns are added with ALTER TABLE ADD COLUMN.
/// One backfill UPDATE follows: users with an empty Email take it from their
/// completed registration request.
/// </summary>
public static class AccountSchemaMigrator
{
    /// <summary>
    /// These tables are created whole from the reference schema when absent. Each name must exist
    /// as a table in the EnsureCreated model, or the copy step throws InvalidOperationException
    /// naming it.
    /// </summary>
    private static readonly string[] NewTables =
    {
        "account_orgs",
        "account_user_certificates",
        "account_user_settings",
        "installation_profiles",
        "account_registration_requests",
        "account_password_resets",
        "account_security_events",
        "account_devices",
        "account_saved_searches",
        "login_lockouts",
    };

    /// <summary>
    /// Does nothing when the path is blank, the file is missing, or the file has no account_users
    /// table. Because every step re-probes before writing, a rerun on an upgraded file stops at the
    /// all-flags-false check.
    /// </summary>
    public static async Task MigrateIfNeededAsync(string sqlitePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sqlitePath) || !File.Exists(sqlitePath)) return;

        await using var conn = new SqliteConnection($"Data Source={sqlitePath}");
        await conn.OpenAsync(ct);

        // Is there an existing account_users table at all? If not, there is
        // nothing to upgrade.
        bool hasUsers = await TableExistsAsync(conn, "account_users", ct);
        if (!hasUsers) return;

        // Detect each new table/column's presence so we can ALTER-ADD only what's
        // missing.
        var tablesToAdd = new List<string>();
        // Missing tables are later created in this array's order.
        foreach (var t in NewTables)
            if (!await TableExistsAsync(conn, t, ct)) tablesToAdd.Add(t);

        bool addOrgId              = !await ColumnExistsAsync(conn, "account_users", "OrgId", ct);
        bool addIsSuperAdmin       = !await ColumnExistsAsync(conn, "account_users", "IsSuperAdmin", ct);
        // Disabled is added only when account_logs already exists; account_logs is not in
        // NewTables, so an absent one is neither created nor altered here.
        bool addLogDisabled        = await TableExistsAsync(conn, "account_logs", ct)
                                     && !await ColumnExistsAsync(conn, "account_logs", "Disabled", ct);
        // Per-org APNs (Token-Auth) creds on installation_profiles.
        bool addApnsTeamId         = await TableExistsAsync(conn, "installation_profiles", ct)
                                     && !await ColumnExistsAsync(conn, "installation_profiles", "ApnsTeamId", ct);
        // When installation_profiles is missing, all four Apns flags are false, because that table
        // is instead created from the reference schema's full CREATE TABLE.
        bool addApnsKeyId          = await TableExistsAsync(conn, "installation_profiles", ct)
                                     && !await ColumnExistsAsync(conn, "installation_profiles", "ApnsKeyId", ct);
        bool addApnsBundleId       = await TableExistsAsync(conn, "installation_profiles", ct)
                                     && !await ColumnExistsAsync(conn, "installation_profiles", "ApnsBundleId", ct);
        bool addApnsP8Sealed       = await TableExistsAsync(conn, "installation_profiles", ct)
                                     && !await ColumnExistsAsync(conn, "installation_profiles", "ApnsP8Sealed", ct);
        // The four account_users email columns are probed one by one, so a file that already has
        // Email but none of the pending columns gets only the three missing ones.
        bool addUserEmail          = !await ColumnExistsAsync(conn, "account_users", "Email", ct);
        bool addUserPendingEmail   = !await ColumnExistsAsync(conn, "account_users", "PendingEmail", ct);
        bool addUserPendingTokenHash = !await ColumnExistsAsync(conn, "account_users", "PendingEmailTokenHash", ct);
        bool addUserPendingExpires = !await ColumnExistsAsync(conn, "account_users", "PendingEmailExpiresAt", ct);

        // This early return is the usual path once a database is current: no backup, no reference
        // build and no writes.
        if (tablesToAdd.Count == 0 && !addOrgId && !addIsSuperAdmin && !addLogDisabled
            && !addApnsTeamId && !addApnsKeyId && !addApnsBundleId && !addApnsP8Sealed
            && !addUserEmail && !addUserPendingEmail && !addUserPendingTokenHash
            && !addUserPendingExpires) return;

        // One-time fallback snapshot of the pre-migration file, BEFORE any change.
        var bakPath = sqlitePath + ".pre-onboarding-v2-migration.bak";
        // The copy is made only when no file with that name exists. Later runs that find more
        // missing pieces keep the first snapshot and don't overwrite it with a partly migrated
        // file, and File.Copy with overwrite false is never reached when the backup exists.
        if (!File.Exists(bakPath))
        {
            File.Copy(sqlitePath, bakPath, overwrite: false);
        }

        // Append ADDITIVE new tables from a disposable "reference" EnsureCreate'd shape.
        await using (var refConn = new SqliteConnection("Data Source=:memory:"))
        {
            // The in-memory database exists only while refConn stays open. That is why it is
            // opened before UseSqlite and why every reference read happens inside this using
            // block.
            await refConn.OpenAsync(ct);
            var optsBuilder = new DbContextOptionsBuilder<AccountDbContext>();
            optsBuilder.UseSqlite(refConn);
            await using (var refCtx = new AccountDbContext(optsBuilder.Options))
            {
                // EnsureCreatedAsync on the empty in-memory database writes the model's full
                // schema, leaving sqlite_master rows whose sql text can be replayed against the
                // real file.
                await refCtx.Database.EnsureCreatedAsync(ct);
            }

            foreach (var table in tablesToAdd)
            {
                // A null result means the model has no table of that name. The throw stops the
                // migration, and tables created earlier in this loop remain in the file.
                var createSql = await GetSqlAsync(refConn, "table", table, ct)
                    ?? throw new System.InvalidOperationException($"reference schema has no CREATE TABLE for '{table}'");
                await ExecAsync(conn, createSql, ct);

                // Indexes are read from the reference database, not the real file. Automatic
                // indexes from UNIQUE or PRIMARY KEY constraints have NULL sql and are rebuilt by
                // the CREATE TABLE itself.
                foreach (var idxSql in await GetIndexSqlAsync(refConn, table, ct))
                    await ExecAsync(conn, idxSql, ct);
            }

            // SQLite's ADD COLUMN needs a non-null default for a NOT NULL column, so every
            // existing user row receives this constant blob.
            if (addOrgId)
                await ExecAsync(conn,
                    @"ALTER TABLE account_users ADD COLUMN OrgId BLOB NOT NULL DEFAULT (X'00000000000000000000000000000000')", ct);

            // Existing users get IsSuperAdmin = 0.
            if (addIsSuperAdmin)
                await ExecAsync(conn,
                    @"ALTER TABLE account_users ADD COLUMN IsSuperAdmin INTEGER NOT NULL DEFAULT 0", ct);

            // Existing log rows get Disabled = 0.
            if (addLogDisabled)
                await ExecAsync(conn,
                    @"ALTER TABLE account_logs ADD COLUMN Disabled INTEGER NOT NULL DEFAULT 0", ct);

            // Per-org APNs creds live on installation_profiles.
            if (addApnsTeamId)
                await ExecAsync(conn,
                    @"ALTER TABLE installation_profiles ADD COLUMN ApnsTeamId TEXT NOT NULL DEFAULT ''", ct);

            if (addApnsKeyId)
                await ExecAsync(conn,
                    @"ALTER TABLE installation_profiles ADD COLUMN ApnsKeyId TEXT NOT NULL DEFAULT ''", ct);

            if (addApnsBundleId)
                await ExecAsync(conn,
                    @"ALTER TABLE installation_profiles ADD COLUMN ApnsBundleId TEXT NOT NULL DEFAULT ''", ct);

            // Each of the four credential columns starts as an empty string on existing profile
            // rows.
            if (addApnsP8Sealed)
                await ExecAsync(conn,
                    @"ALTER TABLE installation_profiles ADD COLUMN ApnsP8Sealed TEXT NOT NULL DEFAULT ''", ct);

            if (addUserEmail)
                await ExecAsync(conn,
                    @"ALTER TABLE account_users ADD COLUMN Email TEXT NOT NULL DEFAULT ''", ct);

            if (addUserPendingEmail)
                await ExecAsync(conn,
                    @"ALTER TABLE account_users ADD COLUMN PendingEmail TEXT NOT NULL DEFAULT ''", ct);

            if (addUserPendingTokenHash)
                await ExecAsync(conn,
                    @"ALTER TABLE account_users ADD COLUMN PendingEmailTokenHash TEXT NOT NULL DEFAULT ''", ct);

            // PendingEmailExpiresAt is the only added column that is nullable with no default, so
            // existing rows read NULL.
            if (addUserPendingExpires)
                await ExecAsync(conn,
                    @"ALTER TABLE account_users ADD COLUMN PendingEmailExpiresAt TEXT", ct);

            // Backfill recovery email: copy completed requests' typed email onto
            // the user. Only rows whose Email is still empty get filled, so this
            // is idempotent too.
            if (await TableExistsAsync(conn, "account_registration_requests", ct)
                && await ColumnExistsAsync(conn, "account_users", "Email", ct))
            {
                // For each user whose Email is NULL or empty, the subquery picks the newest
                // completed request with a non-empty Email whose CompletedUserId is that user;
                // IFNULL keeps the current value when there is no match. Example: user 7 has
                // completed requests with emails a (older) and b (newer), so Email becomes b,
                // while a user with no such request keeps ''.
                await ExecAsync(conn, @"UPDATE account_users
SET Email = IFNULL((
    SELECT r.Email FROM account_registration_requests r
    WHERE r.CompletedUserId = account_users.Id
      AND r.Status = 'completed'
      AND IFNULL(r.Email, '') != ''
    ORDER BY r.CompletedAt DESC
    LIMIT 1
), Email)
WHERE IFNULL(Email, '') = ''", ct);
            }
        }
    }

    /// <summary>
    /// Returns true only for a row of type 'table' with exactly this name, so views and indexes
    /// don't count. ExecuteScalarAsync yields null when no row matches.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@n LIMIT 1";
        cmd.Parameters.AddWithValue("@n", table);
        var result = await cmd.ExecuteScalarAsync(ct);
        return result != null && result is not DBNull;
    }

    private static async Task<bool> ColumnExistsAsync(SqliteConnection conn, string table, string column, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\")";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the stored CREATE text, or null when there is no such row or its sql is NULL,
    /// because the as-cast turns DBNull into null.
    /// </summary>
    private static async Task<string> GetSqlAsync(SqliteConnection conn, string type, string name, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type=@t AND name=@n LIMIT 1";
        cmd.Parameters.AddWithValue("@t", type);
        cmd.Parameters.AddWithValue("@n", name);
        var result = await cmd.ExecuteScalarAsync(ct);
        return result as string;
    }

    /// <summary>
    /// Collects every index definition attached to the table and returns an empty list when there
    /// is none. The IS NOT NULL filter already drops automatic indexes, and the IsDBNull check
    /// repeats that on the reader side.
    /// </summary>
    private static async Task<List<string>> GetIndexSqlAsync(SqliteConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='index' AND tbl_name=@t AND sql IS NOT NULL";
        cmd.Parameters.AddWithValue("@t", table);
        var list = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (!reader.IsDBNull(0))
                list.Add(reader.GetString(0));
        }
        return list;
    }

    /// <summary>
    /// Runs one statement and discards the affected-row count. Any error propagates and stops the
    /// migration at that step.
    /// </summary>
    private static async Task ExecAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
