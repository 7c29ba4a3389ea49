/*
 * Collects per-channel sync results into one pass report and renders them as a one-line summary.
 */
using System.Linq;

namespace SentinelLogBook.Core.Sync;

/// <summary>Per-channel totals: new contacts, duplicates, and uploads.</summary>
public sealed class SyncChannelReport
{
    public string Channel { get; init; } = "";
    public bool Ok { get; init; }
    public bool Skipped { get; init; }
    public int Created { get; init; }
    public int Updated { get; init; }
    public int Uploaded { get; init; }
    public string? Reason { get; init; }

    /// <summary>
    /// A skipped channel counts as Ok, so skips never read as failures.
    /// </summary>
    public static SyncChannelReport Skip(string channel, string? reason = null) =>
        new() { Channel = channel, Ok = true, Skipped = true, Reason = reason };

    public static SyncChannelReport Fail(string channel, string reason) =>
        new() { Channel = channel, Ok = false, Reason = reason };
}

public sealed class SyncReport
{
    public string Pass { get; init; } = "";
    public IReadOnlyList<SyncChannelReport> Channels { get; init; } = Array.Empty<SyncChannelReport>();
    /// <summary>
    /// Set by whoever builds the report, not computed from Channels, so it can disagree with the
    /// channels' own Ok values.
    /// </summary>
    public bool Ok { get; init; }

    /// <summary>
    /// Totals are recomputed from Channels on every read.
    /// </summary>
    public int Created => Channels.Sum(c => c.Created);
    public int Updated => Channels.Sum(c => c.Updated);
    public int Uploaded => Channels.Sum(c => c.Uploaded);

    public override string ToString()
    {
        var parts = new List<string>();
        foreach (var ch in Channels)
        {
            var tag = ch.Channel.ToUpperInvariant();
            // Skip is tested before Ok, so a skipped channel never shows FAIL; a successful "lotw"
            // channel with Created 2 and Uploaded 1 renders as "LOTW +2 new up 1", and with all
            // three at zero as "LOTW ok".
            if (ch.Skipped)
                parts.Add(tag + " skip");
            else if (!ch.Ok)
                parts.Add(tag + " FAIL" + (string.IsNullOrWhiteSpace(ch.Reason) ? "" : " " + ch.Reason));
            else
            {
                var seg = tag;
                if (ch.Created > 0)
                    seg += " +" + ch.Created + " new";
                if (ch.Updated > 0)
                    seg += " " + ch.Updated + " already";
                if (ch.Uploaded > 0)
                    seg += " up " + ch.Uploaded;
                if (ch.Created == 0 && ch.Updated == 0 && ch.Uploaded == 0)
                    seg += " ok";
                parts.Add(seg);
            }
        }

        // An empty channel list still gives the prefix followed by a trailing separator.
        return (Ok ? "SYNC" : "SYNC FAIL") + " · " + string.Join(" · ", parts);
    }
}
