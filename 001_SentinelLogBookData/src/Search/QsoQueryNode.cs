/*
 * Settable JSON model for a QSO query; because Clauses holds further nodes, nodes nest into a
 * tree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SentinelLogBook.Data.Search;

public sealed class QsoQueryNode
{
    public string? Op { get; set; }
    /// <summary>
    /// This attribute pins the JSON name "operator"; the other properties use the serializer's
    /// naming.
    /// </summary>
    [JsonPropertyName("operator")]
    public string? Operator { get; set; }
    public List<QsoQueryNode>? Clauses { get; set; }
    public string? Field { get; set; }
    public string? Value { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public List<string>? Values { get; set; }
    public int Offset { get; set; }
    public string? Sort { get; set; }
    public string? Preset { get; set; }
    public string? AwardBand { get; set; }
    public string? AwardMode { get; set; }
    public string? Q { get; set; }
    /// <summary>
    /// When the JSON omits these, Limit defaults to 200 and Offset to 0.
    /// </summary>
    public int Limit { get; set; } = 200;
}
