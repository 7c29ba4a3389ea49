/*
 * Keeps a full-text index of QSO text fields and queries it, choosing SQL by substring tests on a
 * provider string. SQLite gets a separate FTS5 table keyed by the QSO id as text. Postgres gets a
 * tsvector column with a GIN index on qsos itself. EnsureAsync creates the schema, UpsertAsync and
 * DeleteAsync keep entries current per QSO, and MatchAsync turns free text into prefix terms and
 * returns matching ids. RebuildIfEmptyAsync back-fills the SQLite table once. Any provider string
 * without "sqlite" takes the Postgres SQL in MatchAsync and UpsertAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Data.Search
{
    /// <summary>
    /// Full-text tokenisation, engine-aware. Works on an IDbConnection and an
    /// optional transaction supplied by the caller. SQLite uses an FTS5 virtual
    /// table; Postgres uses a GIN tsvector column on qsos.
    /// </summary>
    public static class FtsIndex
    {
        /// <summary>
        /// Matches each run of characters outside ASCII letters and digits, so punctuation, spaces
        /// and accented letters all split words; for example "DL1/AB" becomes "DL1 AB".
        /// </summary>
        static readonly Regex Safe = new(@"[^A-Za-z0-9]+", RegexOptions.Compiled);

        // --- Schema (idempotent, per engine) -------------------------------------
        public static async Task EnsureAsync(IDbConnection conn, string provider, CancellationToken ct = default, IDbTransaction? tx = null)
        {
            // ---- Scalar fast-COUNT indexes (ships with the build, so existing ----
            // ---- installs gain them on next open — no separate migration run). ----
            if (provider.Contains("sqlite", StringComparison.OrdinalIgnoreCase))
            {
                // The qso_id column is UNINDEXED, so it is stored and returned but never matched.
                // The other five columns are searched with the unicode61 tokenizer.
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE VIRTUAL TABLE IF NOT EXISTS qso_fts USING fts5(qso_id UNINDEXED, call, name, qth, comment, country, tokenize='unicode61')",
                    transaction: tx, cancellationToken: ct));
                // These scalar indexes are created only on the SQLite path. Each statement uses IF
                // NOT EXISTS, so calling EnsureAsync on every open is harmless.
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qsos_org_start ON qsos (OrganizationId, StartUtc)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qsos_org_call_start ON qsos (OrganizationId, ContactedCall, StartUtc)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qsos_operator_start ON qsos (OperatorCall, StartUtc)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qsos_station_start ON qsos (StationCallsign, StartUtc)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qso_remote_dxcc_state ON qso_remote (Dxcc, State)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qso_remote_cont ON qso_remote (Cont)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qso_remote_cqz ON qso_remote (Cqz)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qso_remote_ituz ON qso_remote (Ituz)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qso_conf_channel_status ON qso_confirmations (Channel, Status, QsoId)",
                    transaction: tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "CREATE INDEX IF NOT EXISTS ix_qso_refs_qso_program_role ON qso_program_refs (QsoId, Program, Role)",
                    transaction: tx, cancellationToken: ct));
                // Returning here keeps a SQLite provider from falling through to the Postgres DDL
                // below.
                return;
            }

            // A provider matching neither engine gets no schema at all and no error.
            if (provider.Contains("npgsql", StringComparison.OrdinalIgnoreCase) ||
                provider.Contains("postgres", StringComparison.OrdinalIgnoreCase))
            {
                // Two statements run in one command. The column starts out null for existing rows
                // until UpsertAsync fills it.
                await conn.ExecuteAsync(new CommandDefinition(
                    "ALTER TABLE qsos ADD COLUMN IF NOT EXISTS search_tsv tsvector; " +
                    "CREATE INDEX IF NOT EXISTS ix_qsos_search_tsv ON qsos USING GIN (search_tsv);",
                    transaction: tx, cancellationToken: ct));
            }
        }

        // --- Query (word/prefix -> qso ids) ---------------------------------------
        public static string QueryString(string token)
        {
            // Trace: "Smith, J." becomes "Smith  J " and then ["Smith", "J"], which is joined
            // below into "Smith* AND J*".
            string[] words = Safe.Replace(token, " ")
                                 .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Input with no letters or digits yields an empty string, because there are no words
            // to join.
            return string.Join(" AND ", words.Select(p => p + "*"));
        }

        public static async Task<IReadOnlyList<Guid>> MatchAsync(IDbConnection conn, string provider, string token, CancellationToken ct = default)
        {
            string q = QueryString(token);
            // An empty query skips the database and returns no ids.
            if (string.IsNullOrEmpty(q))
                return Array.Empty<Guid>();

            if (provider.Contains("sqlite", StringComparison.OrdinalIgnoreCase))
            {
                IEnumerable<object> rows = await conn.QueryAsync(new CommandDefinition(
                    "SELECT qso_id FROM qso_fts WHERE qso_fts MATCH @q", new { q }, cancellationToken: ct));
                // Rows come back dynamic, and the text id is read through SqliteTypeHandlers. Ids
                // that do not parse become Guid.Empty and are filtered out, so they never reach
                // the caller.
                return rows.Select(r => { var s = SqliteTypeHandlers.ReadText(SqliteTypeHandlers.Cell(r, "qso_id")); return Guid.TryParse(s, out var g) ? g : Guid.Empty; }).Where(g => g != Guid.Empty).ToArray();
            }

            // Postgres: to_tsquery over the GIN'd column (prefix with `:*`).
            string tsq = string.Join(" & ", q.Split(" AND ").Select(p => p.TrimEnd('*') + ":*"));
            // The tsq string above rewrites the FTS5 form for to_tsquery: "Smith* AND J*" becomes
            // "Smith:* & J:*". The 'simple' configuration matches the one UpsertAsync uses to
            // build the column.
            return (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT id FROM qsos WHERE search_tsv @@ to_tsquery('simple', @ts)",
                new { ts = tsq }, cancellationToken: ct))).ToArray();
        }

        // --- Upsert / delete maintenance -----------------------------------------
        public static async Task UpsertAsync(IDbConnection conn, string provider, Guid qsoId,
            string call, string name, string qth, string comment, string country,
            CancellationToken ct = default, IDbTransaction? tx = null)
        {
            // The FTS table stores the id as text. The Postgres update below binds the Guid
            // itself.
            string id = qsoId.ToString();
            if (provider.Contains("sqlite", StringComparison.OrdinalIgnoreCase))
            {
                // Nothing in the FTS5 table makes qso_id unique, so delete-then-insert acts as the
                // upsert. Without the delete, each save would add another row, and MatchAsync
                // would return the id more than once.
                await conn.ExecuteAsync(new CommandDefinition("DELETE FROM qso_fts WHERE qso_id = @id", new { id }, tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO qso_fts(qso_id, call, name, qth, comment, country) VALUES (@id, @call, @name, @qth, @comment, @country)",
                    new { id, call, name, qth, comment, country }, tx, cancellationToken: ct));
                return;
            }

            // Only non-blank fields are kept, joined by single spaces. For example, call "K1ABC",
            // blank name and qth "Boston" give "K1ABC Boston".
            string blob = string.Join(' ', new[] { call, name, qth, comment, country }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // This only updates an existing qsos row. If the row is not there yet, zero rows
            // change and no error is raised.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE qsos SET search_tsv = to_tsvector('simple', @blob) WHERE id = @id",
                new { blob, id = qsoId }, tx, cancellationToken: ct));
        }

        /// <summary>
        /// Only the SQLite table is touched. For any other provider this method does nothing.
        /// </summary>
        public static async Task DeleteAsync(IDbConnection conn, string provider, Guid qsoId,
            CancellationToken ct = default, IDbTransaction? tx = null)
        {
            if (provider.Contains("sqlite", StringComparison.OrdinalIgnoreCase))
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM qso_fts WHERE qso_id = @id", new { id = qsoId.ToString() }, tx, cancellationToken: ct));
        }

        // --- Provider helpers -----------------------------------------------------
        public static string ProviderName(DbContext db) =>
            db.Database.ProviderName ?? "sqlite";

        // One-time rebuild for existing databases whose FTS table is empty.
        // Runs inside its own transaction so a failed upsert leaves the table untouched.
        public static async Task RebuildIfEmptyAsync(IDbConnection conn, string provider, CancellationToken ct = default)
        {
            // The back-fill applies only to SQLite.
            if (!provider.Contains("sqlite", StringComparison.OrdinalIgnoreCase))
                return;

            // Handlers are registered before any rows are read.
            SqliteTypeHandlers.Register();
            // Runs without a transaction, so qso_fts exists before it is counted.
            await EnsureAsync(conn, provider, ct);
            long count = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM qso_fts", cancellationToken: ct));
            // A table with even one row is left alone, so a partly filled table is never rebuilt.
            if (count > 0) return;

            // Back-fill the FTS table. Open the connection explicitly: a
            // transaction needs an open connection.
            if (conn.State != ConnectionState.Open)
                conn.Open();
            using IDbTransaction tx = conn.BeginTransaction();
            // Reading and every upsert share tx, so the back-fill either lands completely or not
            // at all.
            try
            {
                // The LEFT JOIN keeps QSOs that have no qso_remote row; their Country comes back
                // null. Dapper buffers the rows by default, so the reader is finished before the
                // upserts reuse the connection.
                var rows = await conn.QueryAsync<(Guid Id, string Call, string Name, string Qth, string Comment, string Country)>(new CommandDefinition(
                    "SELECT q.Id, q.ContactedCall as Call, q.Name, q.Qth, q.Comment, r.CountryName as Country FROM qsos q LEFT JOIN qso_remote r ON r.QsoId = q.Id",
                    transaction: tx, cancellationToken: ct));

                // Null fields are passed as empty strings, so the FTS columns are never null.
                foreach (var r in rows)
                    await UpsertAsync(conn, provider, r.Id, r.Call ?? "", r.Name ?? "", r.Qth ?? "", r.Comment ?? "", r.Country ?? "", ct, tx);

                // Nothing is visible to other connections until this commit.
                tx.Commit();
            }
            catch
            {
                // A failure during rollback is swallowed so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); }
                catch (Exception) { /* already failed; don't mask */ }
                // A bare throw preserves the original stack trace.
                throw;
            }
        }
    }
}
