/*
 * Loads every row of the settings table into a dictionary once, at construction, then answers Get
 * from memory and writes each changed Set straight to SQLite through the one open connection. A
 * single lock guards both the dictionary and the connection, so reads, writes and Dispose never
 * overlap.
 */
using Microsoft.Data.Sqlite;

namespace HamCommandCenter.Core;

/// <summary>
/// The console's settings: text values by key, kept in the settings table of the app's database
/// (AppInfo.DatabasePath) and cached in memory. Each Set writes through at once.
/// </summary>
public sealed class SettingsStore : IDisposable
{
    private readonly object _gate = new();
    private readonly SqliteConnection _db;
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public SettingsStore() : this(AppInfo.DatabasePath()) { }

    public SettingsStore(string databasePath)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        _db.Open();
        using (var create = _db.CreateCommand())
        {
            // Created when absent, so a brand-new database file works on first use.
            create.CommandText = "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL)";
            create.ExecuteNonQuery();
        }
        using var read = _db.CreateCommand();
        read.CommandText = "SELECT key, value FROM settings";
        using var r = read.ExecuteReader();
        while (r.Read()) _values[r.GetString(0)] = r.GetString(1);
    }

    public string Get(string key, string fallback = "")
    {
        lock (_gate) return _values.TryGetValue(key, out var v) ? v : fallback;
    }

    public void Set(string key, string value)
    {
        value ??= "";
        lock (_gate)
        {
            // Setting a key to its current value writes nothing; two identical Sets cause one
            // insert.
            if (_values.TryGetValue(key, out var old) && old == value) return;
            _values[key] = value;
            using var cmd = _db.CreateCommand();
            // An upsert: a new key is inserted and an existing key gets its value replaced, so
            // each key stays one row.
            cmd.CommandText = "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$value", value);
            cmd.ExecuteNonQuery();
        }
    }

    public IReadOnlyDictionary<string, string> All()
    {
        // A copy, so callers need no lock and see no later changes.
        lock (_gate) return new Dictionary<string, string>(_values, StringComparer.Ordinal);
    }

    public void Dispose()
    {
        lock (_gate) _db.Dispose();
    }
}
