/*
 * Manages a catalog of saved rig profiles. It captures rig and audio settings from a key/value
 * store into a profile's values, derives a radio key per profile so that duplicates for the same
 * radio collapse into one entry, and round-trips the catalog through versioned JSON. Collapse
 * calls RadioKey to group profiles and Score to pick each group's winner, then rewrites the
 * winner's Identity and Name, so it mutates the profiles it is given. Identity and Label work from
 * live RigSettings, while RadioKey, LinkOf and Score read only a profile's stored values.
 */
using System.Text.Json;
using HamCommandCenter.Core;

namespace HamCommandCenter.Core.Radio;

public static class RigProfileBook
{
    public const string CatalogKey = "rig.profiles";
    public const string ActiveKey = "rig.profile";
    public const int CatalogVersion = 3;
    public const int NamedWithoutFlag = 2;
    public const int MaxName = 40;
    /// <summary>
    /// True only for a profile named "Radio" (trimmed, any case) on the direct link whose stored
    /// hamlib model is missing, blank or "0". That is the name Label produces for a rig type that
    /// is empty or NONE.
    /// </summary>
    public static bool IsMadeUp(RigProfile p) =>
        string.Equals(p.Name?.Trim(), "Radio", StringComparison.OrdinalIgnoreCase)
        && LinkOf(p) == "direct"
        && ((p.Values != null && p.Values.TryGetValue("rig.hamlibModel", out var m) ? (m ?? "").Trim() : "") is var model
            && (model.Length == 0 || model == "0"));

    public static string LinkOf(RigProfile profile)
    {
        // Missing, null or unknown link values fall back to "direct". For example, " ICOM "
        // becomes "icom" and "serial" becomes "direct".
        var link = profile.Values != null && profile.Values.TryGetValue("rig.link", out var v) ? (v ?? "").Trim().ToLowerInvariant() : "";
        return link is "scu" or "icom" or "sdr" ? link : "direct";
    }

    public static string Identity(RigSettings settings)
    {
        // Checks run in the order SCU, Icom, SDR, direct, so an FT-710 type name or model 1049
        // gives an scu key even when no SCU door is in use. For example, UsesScu with model 0
        // gives "scu:1049", and the direct link with model 2 on COM3 gives "direct:2@COM3".
        if (settings.UsesScu || settings.HamlibModelId == 1049
            || (settings.RigTypeName ?? "").Contains("FT-710", StringComparison.OrdinalIgnoreCase))
            return "scu:" + (settings.HamlibModelId > 0 ? settings.HamlibModelId : 1049);
        if (settings.UsesIcom)
            return "icom:" + IcomRadios.Find(settings.IcomModel).Key;
        if (settings.UsesSdr)
            return "sdr:" + settings.SdrIndex;
        return "direct:" + settings.HamlibModelId + "@" + (settings.PortName ?? "").Trim();
    }

    public static string RadioKey(RigProfile profile)
    {
        var link = Value(profile, "rig.link");
        var type = Value(profile, "rig.rigType");
        var model = Value(profile, "rig.hamlibModel");
        var icom = Value(profile, "rig.icomModel");

        // Model 1049 or an FT-710/FT710 type wins over whatever link is stored.
        if (model == "1049" || type.Contains("FT-710", StringComparison.OrdinalIgnoreCase)
            || type.Contains("FT710", StringComparison.OrdinalIgnoreCase))
            return "scu:1049";

        // An IC-910 type counts only if the name does not also contain "9100", so "IC-9100" is not
        // treated as a 910.
        var is910 = (type.Contains("IC-910", StringComparison.OrdinalIgnoreCase) && !type.Contains("9100", StringComparison.Ordinal))
            || icom.Equals("910", StringComparison.OrdinalIgnoreCase);
        // A 910 stored on the scu link yields "discard", and Collapse drops it entirely.
        if (link.Equals("scu", StringComparison.OrdinalIgnoreCase) && is910 && model != "1049")
            return "discard";
        // An icom link with no stored icom model defaults to the "910" key.
        if (link.Equals("icom", StringComparison.OrdinalIgnoreCase) || is910)
            return "icom:" + (icom.Length > 0 ? IcomRadios.Find(icom).Key : "910");
        if (link.Equals("scu", StringComparison.OrdinalIgnoreCase))
            return "scu:" + (model.Length > 0 ? model : "0");
        if (link.Equals("sdr", StringComparison.OrdinalIgnoreCase))
        {
            var sdr = Value(profile, "rig.sdrIndex");
            return "sdr:" + (sdr.Length > 0 ? sdr : "0");
        }
        // Any other profile keeps its stored Identity, or its Id when Identity is empty.
        return profile.Identity.Length > 0 ? profile.Identity : profile.Id;
    }

    public static List<RigProfile> Collapse(IReadOnlyList<RigProfile> items)
    {
        // Keys compare without regard to case. A later profile replaces the kept one only with a
        // strictly higher Score, so ties keep the earlier profile.
        var best = new Dictionary<string, RigProfile>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in items)
        {
            var key = RadioKey(profile);
            if (key == "discard")
                continue;
            if (!best.TryGetValue(key, out var existing) || Score(profile) > Score(existing))
                best[key] = profile;
        }

        foreach (var entry in best)
        {
            entry.Value.Identity = entry.Key;
            // Known keys get fixed names, and any other key keeps the profile's name. For example,
            // key "icom:7300" with an empty name is named "icom:7300".
            string name = entry.Key switch
            {
                "scu:1049" => "FT-710",
                "icom:910" => "IC-910",
                "icom:746" => "IC-746",
                "sdr:0" => "RTL-SDR",
                _ when entry.Value.Name.Length > 0 => entry.Value.Name,
                _ => entry.Key,
            };
            entry.Value.Name = name;
        }

        return best.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    static int Score(RigProfile profile)
    {
        var link = Value(profile, "rig.link");
        // The base score is the combined length of the stored SCU and Icom hosts. A profile whose
        // link matches its key kind gets 100 more, so an scu profile with model 1049 and an
        // 8-character host scores 108.
        var host = Value(profile, "rig.scuHost").Length + Value(profile, "rig.icomHost").Length;
        if (link.Equals("icom", StringComparison.OrdinalIgnoreCase) && RadioKey(profile).StartsWith("icom:", StringComparison.Ordinal))
            host += 100;
        if (link.Equals("scu", StringComparison.OrdinalIgnoreCase) && Value(profile, "rig.hamlibModel") == "1049")
            host += 100;
        return host;
    }

    static string Value(RigProfile profile, string key) =>
        profile.Values != null && profile.Values.TryGetValue(key, out var v) ? v ?? "" : "";

    public static string Label(RigSettings settings)
    {
        if (settings.UsesSdr)
            return "RTL-SDR";
        if (settings.UsesIcom)
        {
            var name = IcomRadios.Find(settings.IcomModel).Name;
            // Icom names lose a leading "Icom " prefix, and other type names are cut to 18
            // characters.
            return name.StartsWith("Icom ", StringComparison.Ordinal) ? name[5..] : name;
        }

        var type = (settings.RigTypeName ?? "").Trim();
        if (type.Contains("FT-710", StringComparison.OrdinalIgnoreCase) || type.Contains("FT710", StringComparison.OrdinalIgnoreCase))
            return "FT-710";
        if (type.Length == 0 || type.Equals("NONE", StringComparison.OrdinalIgnoreCase))
            return "Radio";
        return type.Length > 18 ? type[..18] : type;
    }

    /// <summary>Copy the radio keys, not the whole store.</summary>
    public static Dictionary<string, string> Capture(IReadOnlyDictionary<string, string> store)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in store)
        {
            // Only rig.* keys and the AudioKeys pass this filter. Null values are stored as empty
            // strings.
            if (!pair.Key.StartsWith("rig.", StringComparison.OrdinalIgnoreCase) &&
                !AudioKeys.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                continue;
            // The catalog and active-profile keys are skipped so that a profile never nests the
            // catalog, and keys SecretProtector flags are skipped too.
            if (pair.Key.Equals(CatalogKey, StringComparison.OrdinalIgnoreCase) ||
                pair.Key.Equals(ActiveKey, StringComparison.OrdinalIgnoreCase) ||
                SecretProtector.IsSecret(pair.Key))
                continue;
            values[pair.Key] = pair.Value ?? "";
        }
        return values;
    }

    /// <summary>Credentials are not radio config: defense in depth if one is ever written back</summary>
    public static bool Scrub(IEnumerable<RigProfile> items)
    {
        var changed = false;
        foreach (var profile in items)
        {
            if (profile.Values == null)
                continue;
            // ToList snapshots the keys so that removing entries from Values does not break the
            // enumeration. The return value reports whether any key was removed.
            foreach (var key in profile.Values.Keys.Where(SecretProtector.IsSecret).ToList())
            {
                profile.Values.Remove(key);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Non-rig keys that Capture still copies into a profile.
    /// </summary>
    public static readonly string[] AudioKeys =
    [
        "ft8.audioIn",
        "ft8.audioOut",
    ];

    /// <summary>
    /// Always stamps the current CatalogVersion; the items are copied into a new list.
    /// </summary>
    public static string Serialize(IReadOnlyList<RigProfile> items, string activeId) =>
        JsonSerializer.Serialize(new Catalog
        {
            Version = CatalogVersion,
            Active = activeId,
            Items = [.. items],
        });

    public static (List<RigProfile> Items, string Active) Parse(string json)
    {
        // Blank input, a null item list and malformed JSON all return an empty list and an empty
        // active id.
        if (string.IsNullOrWhiteSpace(json))
            return ([], "");
        try
        {
            var catalog = JsonSerializer.Deserialize<Catalog>(json);
            if (catalog?.Items == null)
                return ([], "");
            // Profiles without an Id or without values are dropped. The kept value maps are
            // rebuilt case-insensitively, so later lookups ignore key case.
            var items = catalog.Items.Where(p => !string.IsNullOrWhiteSpace(p.Id) && p.Values is { Count: > 0 }).ToList();
            foreach (var p in items)
                p.Values = new Dictionary<string, string>(p.Values, StringComparer.OrdinalIgnoreCase);
            // If the stored active id is no longer present, the first remaining profile becomes
            // active, or the active id is empty when none remain.
            var active = items.Any(p => p.Id == catalog.Active) ? catalog.Active : items.FirstOrDefault()?.Id ?? "";
            return (items, active);
        }
        catch (JsonException)
        {
            return ([], "");
        }
    }

    public static int VersionOf(string json)
    {
        // Blank input reports the current version. Unreadable JSON or a null result reports 0, as
        // does JSON with no Version property.
        if (string.IsNullOrWhiteSpace(json))
            return CatalogVersion;
        try
        {
            return JsonSerializer.Deserialize<Catalog>(json)?.Version ?? 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The JSON shape; property names follow the C# names because no naming policy is passed.
    /// </summary>
    private sealed class Catalog
    {
        public int Version { get; set; }
        public string Active { get; set; } = "";
        public List<RigProfile> Items { get; set; } = [];
    }
}
