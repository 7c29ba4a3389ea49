/*
 * Defines two data shapes: a record summarising a contest log's counts with an optional score
 * breakdown, and a request class whose properties System.Text.Json binds to snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// The first five positional values are required; all score fields default to null, so a caller can
/// report counts alone.
/// </summary>
public sealed record ContestStatusDto(
    string Contest,
    int    Qsos,
    int    Calls,
    string First,
    string Last,
    int?   ClaimedScore = null,
    int?   QsoPoints    = null,
    int?   Zones        = null,
    int?   Countries    = null,
    int?   Wve          = null,
    int?   Multipliers  = null,
    string ScoreNote    = null);

/// <summary>
/// A key missing from incoming JSON leaves its property null, because no property has an
/// initializer.
/// </summary>
public sealed class ContestEntryRequest
{
    [JsonPropertyName("location")]            public string Location { get; set; }
    [JsonPropertyName("category_operator")]   public string CategoryOperator { get; set; }
    [JsonPropertyName("category_assisted")]   public string CategoryAssisted { get; set; }
    [JsonPropertyName("category_power")]      public string CategoryPower { get; set; }
    [JsonPropertyName("category_band")]       public string CategoryBand { get; set; }
    [JsonPropertyName("category_mode")]       public string CategoryMode { get; set; }
    [JsonPropertyName("category_transmitter")] public string CategoryTransmitter { get; set; }
    [JsonPropertyName("category_station")]    public string CategoryStation { get; set; }
    [JsonPropertyName("category_overlay")]    public string CategoryOverlay { get; set; }
    [JsonPropertyName("operators")]           public string Operators { get; set; }
    [JsonPropertyName("grid_locator")]        public string GridLocator { get; set; }
    [JsonPropertyName("email")]               public string Email { get; set; }
    /// <summary>
    /// Nullable, so a missing or null claimed_score stays null instead of becoming zero.
    /// </summary>
    [JsonPropertyName("claimed_score")]       public int? ClaimedScore { get; set; }
}
