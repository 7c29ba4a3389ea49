/*
 * Keeps named banks of frequency memories plus one active bank, and converts them to and from JSON
 * text. Load rebuilds a set from saved text. It caps bank and channel counts, drops channels with
 * no frequency, and fills blank ids, names and modes. Save writes the active id and banks back.
 * Bank methods and Store act on the active bank, while channel edits find a channel by id across
 * every bank. EnsureOne runs after construction, load and bank deletion, so at least one bank
 * exists and the active id names a real one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HamCommandCenter.Core.Radio.Memories;

/// <summary>A VFO snapshot worth keeping.</summary>
public sealed record MemChannel(
    string Id,
    string Name,
    long Hz,
    string Mode,
    int Width,
    bool Skip);

/// <summary>A named group of memory channels.</summary>
public sealed class MemBank
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<MemChannel> Channels { get; set; } = [];
}

/// <summary>All the memories. No radio handles here: a file on a second rig’s disk should
/// load without ever being asked <c>get_freq</c>.</summary>
public sealed class RadioMemories
{
    public const string SettingKey = "radio.memories";

    public const int MaxBanks = 32;
    public const int MaxChannels = 200;

    readonly List<MemBank> _banks = [];
    string _active = "";

    public IReadOnlyList<MemBank> Banks => _banks;

    /// <summary>
    /// A stale active id falls back to the first bank; EnsureOne keeps the list non-empty, so index
    /// 0 exists.
    /// </summary>
    public MemBank Active => _banks.FirstOrDefault(b => b.Id == _active) ?? _banks[0];

    public RadioMemories()
    {
        EnsureOne();
    }

    /// <summary>
    /// Takes the first eight hex characters of a random GUID in its "N" form.
    /// </summary>
    static string NewId() => Guid.NewGuid().ToString("N")[..8];

    void EnsureOne()
    {
        if (_banks.Count == 0)
            _banks.Add(new MemBank { Id = NewId(), Name = "A" });
        // This also fires right after the first bank is added, so a fresh set, or a load with an
        // unknown active id, selects the first bank.
        if (_banks.All(b => b.Id != _active))
            _active = _banks[0].Id;
    }

    public static RadioMemories Load(string? json)
    {
        var m = new RadioMemories();
        // Null, empty or whitespace text gives the default set: one empty bank named "A".
        if (string.IsNullOrWhiteSpace(json)) return m;

        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json, Json);
            // A missing or empty bank list leaves the constructor's default bank in place.
            if (saved?.Banks is { Count: > 0 } banks)
            {
                m._banks.Clear();
                foreach (var b in banks.Take(MaxBanks))
                {
                    if (string.IsNullOrWhiteSpace(b.Id)) b.Id = NewId();
                    b.Name = Clean(b.Name, "Bank");
                    // Channels at 0 Hz or below are removed before the cap. For example, 205 saved
                    // channels with 10 at 0 Hz keep all 195 valid ones.
                    b.Channels = (b.Channels ?? [])
                        .Where(c => c != null && c.Hz > 0)
                        .Select(c => c with
                        {
                            Id = string.IsNullOrWhiteSpace(c.Id) ? NewId() : c.Id,
                            Name = c.Name ?? "",
                            Mode = string.IsNullOrWhiteSpace(c.Mode) ? "USB" : c.Mode,
                        })
                        .Take(MaxChannels)
                        .ToList();
                    m._banks.Add(b);
                }
                // EnsureOne below checks this id; if it matches no bank, the first bank becomes
                // active.
                m._active = saved.Active ?? "";
            }
        }
        catch
        {
            // a mangled file loses the memories, never the app
        }

        // Also rebuilds a bank if parsing failed after the list was cleared.
        m.EnsureOne();
        return m;
    }

    public string Save() => JsonSerializer.Serialize(new Saved { Active = _active, Banks = _banks }, Json);

    static string Clean(string? text, string fallback)
    {
        var t = (text ?? "").Trim();
        // Names are cut to 24 characters, and a blank result takes the fallback, so "  " becomes
        // "Bank".
        if (t.Length > 24) t = t[..24];
        return t.Length == 0 ? fallback : t;
    }

    public MemBank? Bank(string id) => _banks.FirstOrDefault(b => b.Id == id);

    public bool SelectBank(string id)
    {
        if (Bank(id) == null) return false;
        _active = id;
        return true;
    }

    public MemBank AddBank(string name)
    {
        // At the cap nothing is added, and the current active bank is returned unchanged.
        if (_banks.Count >= MaxBanks) return Active;
        // The default name comes from the bank count: with 3 banks the new one is "D", and from 26
        // banks on it is always "Z".
        var letter = ((char)('A' + Math.Min(25, _banks.Count))).ToString();
        var b = new MemBank { Id = NewId(), Name = Clean(name, letter) };
        _banks.Add(b);
        _active = b.Id;
        return b;
    }

    public bool RenameBank(string id, string name)
    {
        var b = Bank(id);
        if (b == null) return false;
        b.Name = Clean(name, b.Name);
        return true;
    }

    public bool DeleteBank(string id)
    {
        var b = Bank(id);
        if (b == null) return false;
        // The only bank is emptied instead of removed, keeping the one-bank rule.
        if (_banks.Count == 1) { b.Channels.Clear(); return true; }
        _banks.Remove(b);
        // If the removed bank was active, the active id moves to the first bank.
        EnsureOne();
        return true;
    }

    /// <summary>Save the current VFO. Re-saving the same slot keeps the channel's place in the
    /// bank and its skip flag; only the label and width follow the live radio.</summary>
    public MemChannel? Store(string name, long hz, string mode, int width)
    {
        if (hz <= 0) return null;
        var bank = Active;
        // Modes are stored in upper case, so the match below compares like with like.
        var m = HamlibNet.MapMode(string.IsNullOrWhiteSpace(mode) ? "USB" : mode).ToUpperInvariant();
        var tidy = (name ?? "").Trim();
        if (tidy.Length > 24) tidy = tidy[..24];

        // 10 Hz wide: get_freq can round away from the setpoint on some rigs.
        var existing = bank.Channels.FindIndex(c => Math.Abs(c.Hz - hz) < 10
            && string.Equals(c.Mode, m, StringComparison.OrdinalIgnoreCase));

        // A stored channel within 10 Hz, e.g. 14,074,000 when saving 14,074,003, is updated in
        // place; a blank name keeps its old label.
        if (existing >= 0)
        {
            var old = bank.Channels[existing];
            bank.Channels[existing] = old with { Name = tidy.Length > 0 ? tidy : old.Name, Width = Math.Max(0, width) };
            return bank.Channels[existing];
        }

        // A full bank refuses new channels, but matches found above are still updated.
        if (bank.Channels.Count >= MaxChannels) return null;
        var ch = new MemChannel(NewId(), tidy, hz, m, Math.Max(0, width), false);
        bank.Channels.Add(ch);
        // Keeps the bank in ascending frequency, which is the order ScanList hands out.
        bank.Channels.Sort((a, b) => a.Hz.CompareTo(b.Hz));
        return ch;
    }

    (MemBank, int)? Find(string id)
    {
        // Returns the first id match in bank order, so edits reach channels outside the active
        // bank.
        foreach (var b in _banks)
        {
            var i = b.Channels.FindIndex(c => c.Id == id);
            if (i >= 0) return (b, i);
        }
        return null;
    }

    public MemChannel? Channel(string id)
    {
        var f = Find(id);
        return f == null ? null : f.Value.Item1.Channels[f.Value.Item2];
    }

    public bool Rename(string id, string name)
    {
        var f = Find(id);
        if (f == null) return false;
        var t = (name ?? "").Trim();
        if (t.Length > 24) t = t[..24];
        // The record is replaced with a modified copy; unlike Store, an empty name clears the
        // label.
        f.Value.Item1.Channels[f.Value.Item2] = f.Value.Item1.Channels[f.Value.Item2] with { Name = t };
        return true;
    }

    public bool SetSkip(string id, bool skip)
    {
        var f = Find(id);
        if (f == null) return false;
        f.Value.Item1.Channels[f.Value.Item2] = f.Value.Item1.Channels[f.Value.Item2] with { Skip = skip };
        return true;
    }

    public bool Delete(string id)
    {
        var f = Find(id);
        if (f == null) return false;
        f.Value.Item1.Channels.RemoveAt(f.Value.Item2);
        return true;
    }

    /// <summary>What the scanner walks: every channel not marked skip, in bank order.</summary>
    public IReadOnlyList<MemChannel> ScanList() => Active.Channels.Where(c => !c.Skip).ToList();

    /// <summary>
    /// Camel case sets the saved keys, e.g. "banks" and "active".
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Banks holds the live list, so Save serialises the current state directly.
    /// </summary>
    sealed class Saved
    {
        public string Active { get; set; } = "";
        public List<MemBank> Banks { get; set; } = [];
    }
}
