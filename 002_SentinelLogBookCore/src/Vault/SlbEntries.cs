/*
 * Describes the entries of an SLB package as plain settable classes: log databases, other carried
 * files and accounts. Their JsonPropertyName attributes fix the camelCase keys that
 * System.Text.Json reads and writes for each property.
 */
using System.Text.Json.Serialization;

namespace SentinelLogBook.Core.Vault;

/// <summary>One log database (and its optional ADIF copy) inside an SLB package.</summary>
public sealed class SlbLogEntry
{
    /// <summary>
    /// String properties start as empty strings, so a key missing from the JSON leaves "" rather
    /// than null; Adif is the one nullable string.
    /// </summary>
    [JsonPropertyName("ownerCallsign")] public string OwnerCallsign { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// A missing kind reads back as "general".
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "general";
    [JsonPropertyName("locked")] public bool Locked { get; set; }
    [JsonPropertyName("disabled")] public bool Disabled { get; set; }
    [JsonPropertyName("database")] public string Database { get; set; } = "";
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>
    /// Null when the log has no ADIF copy; AdifBytes and AdifSha256 then keep 0 and "" unless set.
    /// </summary>
    [JsonPropertyName("adif")] public string? Adif { get; set; }
    [JsonPropertyName("adifBytes")] public long AdifBytes { get; set; }
    [JsonPropertyName("adifSha256")] public string AdifSha256 { get; set; } = "";
}

/// <summary>Any other file an SLB package carries (settings, keys, master mirrors).</summary>
public sealed class SlbArtifactEntry
{
    /// <summary>
    /// Unlike SlbLogEntry.Kind, this Kind has no default, so a missing key gives "".
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("ownerCallsign")] public string OwnerCallsign { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>An account carried by a master SLB package.</summary>
public sealed class SlbUserEntry
{
    [JsonPropertyName("callsign")] public string Callsign { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    /// <summary>
    /// A missing role reads back as "op"; the boolean flags below default to false.
    /// </summary>
    [JsonPropertyName("role")] public string Role { get; set; } = "op";
    [JsonPropertyName("orgSlug")] public string OrgSlug { get; set; } = "";
    [JsonPropertyName("orgName")] public string OrgName { get; set; } = "";
    [JsonPropertyName("orgDisabled")] public bool OrgDisabled { get; set; }
    [JsonPropertyName("selectedLog")] public string SelectedLog { get; set; } = "";
    [JsonPropertyName("passwordHash")] public string PasswordHash { get; set; } = "";
    [JsonPropertyName("isSuperAdmin")] public bool IsSuperAdmin { get; set; }
    [JsonPropertyName("disabled")] public bool Disabled { get; set; }
}
