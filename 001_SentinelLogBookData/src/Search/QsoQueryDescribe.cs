/*
 * Builds a one-line text description of a search query. Each non-blank top-level setting adds a
 * labelled part, and the optional condition tree is rendered recursively by Node. The parts are
 * joined with " · ", and "all QSOs" is returned when there are none.
 */
using SentinelLogBook.Data.HotPath;

namespace SentinelLogBook.Data.Search;

/// <summary>
/// Human-readable summary of a <see cref="QsoSearchQuery"/> tree for the
/// library empty-state framing.
/// </summary>
public static class QsoQueryDescribe
{
    /// <summary>One-line description, e.g. <c>award band 20m · (mode eq CW)</c>.</summary>
    public static string Summarize(QsoSearchQuery q)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(q.Preset))
        {
            parts.Add($"preset {q.Preset}");
        }
        if (!string.IsNullOrWhiteSpace(q.AwardBand))
        {
            parts.Add($"award band {q.AwardBand}");
        }
        // A mode of "mixed", in any letter case, counts as no restriction and is left out.
        if (!string.IsNullOrWhiteSpace(q.AwardMode)
            && !q.AwardMode.Equals("mixed", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add($"award mode {q.AwardMode}");
        }
        if (!string.IsNullOrWhiteSpace(q.Text))
        {
            parts.Add($"text \"{q.Text.Trim()}\"");
        }

        if (q.Tree is not null)
        {
            parts.Add(Node(q.Tree));
        }

        return parts.Count == 0 ? "all QSOs" : string.Join(" · ", parts);
    }

    private static string Node(QsoQueryNode node)
    {
        if (node.Clauses is { Count: > 0 })
        {
            // Groups prefer Op over Operator, default to AND and are shown upper-case, so two
            // leaves under "or" give "(mode eq CW OR band eq 20m)".
            var op = (node.Op ?? node.Operator ?? "and").Trim().ToUpperInvariant();
            return "(" + string.Join(" " + op + " ", node.Clauses.Select(Node)) + ")";
        }

        var field = string.IsNullOrWhiteSpace(node.Field) ? "?" : node.Field!;
        // Leaves prefer Operator over Op instead, default to eq and are shown lower-case.
        var oper = (node.Operator ?? node.Op ?? "eq").Trim().ToLowerInvariant();
        if (oper is "empty" or "not_empty")
        {
            return $"{field} {oper}";
        }

        if (oper == "between")
        {
            // The lower bound is From, or Value if From is null, so the result reads like "freq
            // 14…14.35".
            return $"{field} {node.From ?? node.Value ?? ""}…{node.To}";
        }

        if (oper == "in")
        {
            // A non-empty Values list is preferred, and otherwise the single Value is shown.
            var vals = node.Values is { Count: > 0 }
                ? string.Join(",", node.Values)
                : node.Value ?? "";
            return $"{field} in [{vals}]";
        }

        return $"{field} {oper} {node.Value}";
    }
}
