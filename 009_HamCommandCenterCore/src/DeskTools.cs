/*
 * Maintains the list of auxiliary rail tools. Ids are trimmed, lower-cased, kept only if they are
 * in AuxIds, deduplicated, and capped at AuxMax. Toggle opens or closes one tool, and Vacate
 * removes a popped-out tool and refills from the catalog. Each method returns a new list.
 */
namespace HamCommandCenter.Core;

/// <summary>Catalog ids → aux tool-rail slot lists.</summary>
public static class DeskTools
{
    public static bool IsAux(string? id) =>
        AuxIds.Contains((id ?? "").Trim().ToLowerInvariant());

    /// <summary>Cap aux stack at two slots.</summary>
    public static List<string> Normalize(IEnumerable<string>? ids)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var raw in ids ?? Array.Empty<string>())
        {
            var id = (raw ?? "").Trim().ToLowerInvariant();
            // Non-aux ids and repeats are skipped, and the first two survivors are kept in input
            // order.
            if (!IsAux(id) || !seen.Add(id))
                continue;
            list.Add(id);
            if (list.Count >= AuxMax)
                break;
        }
        return list;
    }

    /// <summary>Toggle an aux tool; mode off|open|toggle.</summary>
    public static List<string> Toggle(IReadOnlyList<string>? current, string? id, string? mode)
    {
        id = (id ?? "").Trim().ToLowerInvariant();
        if (!IsAux(id))
            return Normalize(current);

        var list = Normalize(current);
        // A null mode means toggle. off, 0 or false close the tool; any other text, even empty,
        // opens it.
        var open = (mode ?? "toggle").Trim().ToLowerInvariant() switch
        {
            "toggle" => !list.Contains(id),
            "off" or "0" or "false" => false,
            _ => true,
        };
        if (open)
        {
            if (!list.Contains(id))
            {
                list.Add(id);
                // Opening a third tool evicts the oldest: [map, log] opening cluster gives [log,
                // cluster].
                while (list.Count > AuxMax)
                    list.RemoveAt(0);
            }
        }
        else
        {
            list.RemoveAll(x => x == id);
        }
        return list;
    }

    /// <summary>When a tool leaves the core, refill auxes from the catalog.</summary>
    public static List<string> Vacate(IReadOnlyList<string>? current, string? poppedId,
        IEnumerable<string>? alreadyPopped = null)
    {
        poppedId = (poppedId ?? "").Trim().ToLowerInvariant();
        var list = Normalize(current);
        if (!IsAux(poppedId))
            return list;

        list.RemoveAll(x => x == poppedId);
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { poppedId };
        foreach (var raw in alreadyPopped ?? Array.Empty<string>())
        {
            var id = (raw ?? "").Trim().ToLowerInvariant();
            if (IsAux(id))
                skip.Add(id);
        }
        // Refills in catalog order, skipping the popped and already popped tools: [map, cluster]
        // vacating map gives [cluster, log].
        foreach (var id in AuxIds)
        {
            if (list.Count >= AuxMax)
                break;
            if (!skip.Contains(id) && !list.Contains(id))
                list.Add(id);
        }
        return list;
    }

    /// <summary>Tools stay aux-only — anchor is FT8 via core CQ.</summary>
    public const string AnchorId = "ft8";

    public static readonly string[] AuxIds = ["map", "log", "cluster"];

    public const int AuxMax = 2;

    public static readonly string[] DefaultAux = ["map", "cluster"];
}
