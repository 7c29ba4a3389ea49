/*
 * Keeps a SQLite cache with two tables: kv holds string documents by key, and station_qsos holds
 * QSOs as JSON field maps under an idempotency key with an accepted flag. The constructor opens
 * one connection and creates the schema. Every public method takes the same lock, and the private
 * Read, Exec and Scalar helpers rely on the caller already holding it. Upserts build a sortable
 * start value from the ADIF date and time fields, and reads return rows newest first by that
 * value.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace HamCommandCenter.Core;

/// <summary>The local QSO store behind the log engine: the station's own QSOs by idempotency key, each
/// marked whether the logbook daemon has accepted it yet.</summary>
public interface IBookStore
{
    string GetKv(string key, string fallback);
    void SetKv(string key, string value);
    int StationQsoCount();
    int PendingStationCount();
    List<HamLogRow> RecentStationQsos(int limit);
    List<(string Idem, Dictionary<string, string> Fields)> PendingStationQsos(int limit);
    List<Dictionary<string, string>> AllStationFields(int limit);
    List<HamLogRow> AllStationRows(int limit);
    void UpsertStationQso(string idem, IReadOnlyDictionary<string, string> fields, bool hamOk);
    void UpsertStationQsos(IReadOnlyList<(string Idem, IReadOnlyDictionary<string, string> Fields, bool HamOk)> rows);
    void MarkStationOk(string idem);
}

/// <summary>
/// The console's local cache in the app's database: small documents by key (feed caches, the log
/// engine's memory) and the station's QSOs (IBookStore).
/// </summary>
public sealed class FieldCache : IBookStore, IDisposable
{
    private readonly object _gate = new();
    private readonly SqliteConnection _db;

    public FieldCache() : this(AppInfo.DatabasePath()) { }

    public FieldCache(string databasePath)
    {
        // With pooling off, disposing the connection closes the database file instead of keeping
        // it in a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        _db.Open();
        // The IF NOT EXISTS forms let every start run this on an existing database without
        // touching stored rows.
        Exec("""
            CREATE TABLE IF NOT EXISTS kv (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS station_qsos (
                idem TEXT PRIMARY KEY, start_utc TEXT NOT NULL, fields TEXT NOT NULL, ham_ok INTEGER NOT NULL, updated_utc TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_station_qsos_start ON station_qsos (start_utc);
            """);
    }

    private void Exec(string sql, params (string Name, object Value)[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    private T Scalar<T>(string sql, params (string Name, object Value)[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        // SQLite returns COUNT(*) as a 64-bit integer, so the result is converted to T rather than
        // cast directly.
        return (T)Convert.ChangeType(cmd.ExecuteScalar()!, typeof(T), CultureInfo.InvariantCulture);
    }

    public string GetKv(string key, string fallback)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT value FROM kv WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            // ExecuteScalar gives null when no row matches, so a missing key returns fallback.
            return cmd.ExecuteScalar() as string ?? fallback;
        }
    }

    public void SetKv(string key, string value)
    {
        lock (_gate)
            Exec("INSERT INTO kv (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$k", key), ("$v", value ?? ""));
    }

    public int StationQsoCount()
    {
        lock (_gate) return Scalar<int>("SELECT COUNT(*) FROM station_qsos");
    }

    public int PendingStationCount()
    {
        lock (_gate) return Scalar<int>("SELECT COUNT(*) FROM station_qsos WHERE ham_ok = 0");
    }

    /// <summary>Rows newest first; limit 0 means all.</summary>
    private List<(string Idem, Dictionary<string, string> Fields)> Read(string where, int limit)
    {
        using var cmd = _db.CreateCommand();
        // The where text is pasted into the SQL, while the limit goes in as a parameter. Sorting
        // start_utc as text follows time order while every value is fixed-width date then time
        // digits.
        cmd.CommandText = $"SELECT idem, fields FROM station_qsos {where} ORDER BY start_utc DESC" + (limit > 0 ? " LIMIT $n" : "");
        if (limit > 0) cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<(string, Dictionary<string, string>)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Stored JSON that reads as null gives an empty map.
            var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(1)) ?? [];
            // Fields are copied into a case-insensitive dictionary, so later lookups ignore the
            // case of ADIF names.
            list.Add((r.GetString(0), new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase)));
        }
        return list;
    }

    public List<HamLogRow> RecentStationQsos(int limit)
    {
        lock (_gate) return Read("", limit).Select(x => AdifIo.RowFromFields(x.Fields, x.Idem)).ToList();
    }

    public List<(string Idem, Dictionary<string, string> Fields)> PendingStationQsos(int limit)
    {
        lock (_gate) return Read("WHERE ham_ok = 0", limit);
    }

    public List<Dictionary<string, string>> AllStationFields(int limit)
    {
        lock (_gate) return Read("", limit).Select(x => x.Fields).ToList();
    }

    public List<HamLogRow> AllStationRows(int limit) => RecentStationQsos(limit);

    public void UpsertStationQso(string idem, IReadOnlyDictionary<string, string> fields, bool hamOk) =>
        UpsertStationQsos([(idem, fields, hamOk)]);

    /// <summary>Inserts or replaces QSOs by key in one transaction. A QSO the daemon already accepted
    /// stays accepted when it is written again.</summary>
    public void UpsertStationQsos(IReadOnlyList<(string Idem, IReadOnlyDictionary<string, string> Fields, bool HamOk)> rows)
    {
        lock (_gate)
        {
            // One transaction per batch. If any insert throws, disposing the uncommitted
            // transaction rolls the whole batch back.
            using var tx = _db.BeginTransaction();
            foreach (var (idem, fields, hamOk) in rows)
            {
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                // A conflict replaces every column except ham_ok, which takes the larger of old
                // and new. An accepted QSO written again with hamOk false therefore stays at 1.
                cmd.CommandText = """
                    INSERT INTO station_qsos (idem, start_utc, fields, ham_ok, updated_utc) VALUES ($i, $s, $f, $ok, $u)
                    ON CONFLICT(idem) DO UPDATE SET start_utc = excluded.start_utc, fields = excluded.fields,
                        ham_ok = MAX(station_qsos.ham_ok, excluded.ham_ok), updated_utc = excluded.updated_utc
                    """;
                // A field that is absent reads as empty.
                var get = (string k) => fields.TryGetValue(k, out var v) ? v : "";
                cmd.Parameters.AddWithValue("$i", idem);
                // Start is QSO_DATE followed by TIME_ON padded to six digits, so 1234 becomes
                // 123400. A row with neither field gets 000000 and sorts oldest.
                cmd.Parameters.AddWithValue("$s", get("QSO_DATE") + get("TIME_ON").PadRight(6, '0'));
                cmd.Parameters.AddWithValue("$f", JsonSerializer.Serialize(fields));
                cmd.Parameters.AddWithValue("$ok", hamOk ? 1 : 0);
                cmd.Parameters.AddWithValue("$u", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public void MarkStationOk(string idem)
    {
        // An unknown idem matches no row and changes nothing.
        lock (_gate) Exec("UPDATE station_qsos SET ham_ok = 1 WHERE idem = $i", ("$i", idem));
    }

    public void Dispose()
    {
        // Taking the lock waits for any running call before the connection closes.
        lock (_gate) _db.Dispose();
    }
}
