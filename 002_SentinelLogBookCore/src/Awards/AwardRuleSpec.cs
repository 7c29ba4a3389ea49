/*
 * Maps the snake_case keys of one rule object in the registry JSON onto settable properties
 * through System.Text.Json attribute names, so deserializing fills one spec per award program;
 * keys left out of the JSON keep the initializer or type default.
 */
using System.Text.Json.Serialization;

namespace SentinelLogBook.Core.Awards;

/// <summary>Declarative award rules loaded from <c>Awards/catalog/registry.json</c>.</summary>
public sealed class AwardRuleSpec
{
    /// <summary>
    /// An omitted key leaves "dxcc" here, not null.
    /// </summary>
    [JsonPropertyName("slot_from")]
    public string SlotFrom { get; set; } = "dxcc";

    /// <summary>
    /// Stays 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("target")]
    public int Target { get; set; }

    [JsonPropertyName("modes")]
    public List<string>? Modes { get; set; }

    [JsonPropertyName("bands")]
    public List<string>? Bands { get; set; }

    /// <summary>e.g. <c>SSB</c> for phone-only mode-group lists.</summary>
    [JsonPropertyName("mode_groups")]
    public List<string>? ModeGroups { get; set; }

    /// <summary>
    /// Nullable, so a missing key stays null and can be told apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("qrp_max_w")]
    public double? QrpMaxW { get; set; }

    [JsonPropertyName("require_fields")]
    public List<string>? RequireFields { get; set; }

    [JsonPropertyName("qsl_media")]
    public List<string>? QslMedia { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("issue_on")]
    public string? IssueOn { get; set; }

    /// <summary>
    /// Defaults to false when the key is omitted.
    /// </summary>
    [JsonPropertyName("exclude_deleted")]
    public bool ExcludeDeleted { get; set; }

    [JsonPropertyName("exclude_adif")]
    public List<int>? ExcludeAdif { get; set; }

    [JsonPropertyName("allowed_dxcc")]
    public List<int>? AllowedDxcc { get; set; }

    [JsonPropertyName("allowed_states")]
    public List<string>? AllowedStates { get; set; }

    /// <summary>Minimum distinct ADIF continents when set.</summary>
    [JsonPropertyName("require_continents")]
    public int? RequireContinents { get; set; }

    [JsonPropertyName("same_operator_entity")]
    public bool SameOperatorEntity { get; set; }

    /// <summary>
    /// System.Text.Json reads this from an ISO 8601 string and throws on other formats; absent
    /// means null.
    /// </summary>
    [JsonPropertyName("date_from")]
    public DateTimeOffset? DateFrom { get; set; }

    /// <summary>
    /// Same parsing and null rule as DateFrom.
    /// </summary>
    [JsonPropertyName("date_to")]
    public DateTimeOffset? DateTo { get; set; }

    [JsonPropertyName("external_catalog_field")]
    public string? ExternalCatalogField { get; set; }
}
