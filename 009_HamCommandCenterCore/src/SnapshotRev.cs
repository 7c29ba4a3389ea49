using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>
/// Change stamps for dashboard snapshots, so a view can tell whether the
/// document it holds is still current.
///
///   „main"    — the main view;
///   „map"     — the map view (map, psk, spots, radio, identity, circuit, mods);
///   „log"     — the log view (hamlog, identity, mods);
///   „cluster" — the cluster page (spots, pota, cluster, radio, mods).
///
/// All stamps rest on one primitive: FNV-1a (uint32) over the JSON text,
/// hashed the same way everywhere.
/// </summary>
public static class SnapshotRev
{
    /// <summary>
    /// View names double as block names for "map" and "cluster" in Wants, so renaming one changes
    /// both the view key and the block it accepts.
    /// </summary>
    public const string Main = "main";
    public const string Map = "map";
    public const string Log = "log";
    public const string Cluster = "cluster";

    /// <summary>
    /// 32-bit FNV-1a hex of a value serialized with
    /// <see cref="CockpitService.JsonOptions"/>; "0" for null.
    /// </summary>
    public static string Of(object? value)
        => value is null ? "0" : OfJson(JsonSerializer.Serialize(value, CockpitService.JsonOptions));

    public static string OfJson(string json)
    {
        // FNV-1a 32-bit constants; the same pair appears in HashWithoutClock and HashRange, and
        // all three must agree for stamps to compare.
        const uint offset = 2166136261, prime = 16777619;
        uint h = offset;
        // Hashes UTF-16 code units rather than UTF-8 bytes, so a non-ASCII character contributes
        // its char value, not its encoded bytes.
        foreach (var c in json)          // UTF-16 code units: stable + cheap
        {
            h ^= c;
            h *= prime;
        }
        // Always eight lowercase hex digits, e.g. 0x1a2b → "00001a2b"; an empty string yields the
        // offset basis itself, not "0".
        return h.ToString("x8");
    }

    /// <summary>
    /// FNV-1a over a JSON document with the two TIME-ONLY top-level keys —
    /// "utc" and "date" — dropped WITH their values. A document whose only
    /// per-tick motion sits under those keys therefore hashes identical,
    /// so a clock no longer advances the revision. Everything else of the
    /// document, whitespace included, is hashed verbatim by UTF-16 code units.
    ///
    /// A malformed time block (e.g. "utc": without a value) can desynchronize
    /// the filter; the fallback then is revision-conservative — changes stay
    /// detectable and the rev advances on every tick.
    /// </summary>
    public static uint HashWithoutClock(string json)
    {
        const uint offset = 2166136261, prime = 16777619;
        if (string.IsNullOrEmpty(json))
        {
            // Empty input returns 0 rather than the offset basis, so it never collides with the
            // hash of a document that contains only skipped members.
            return 0;
        }

        uint h = offset;
        // Depth counts brackets outside strings; depth 1 means directly inside the root object or
        // array, where the clock keys are matched.
        var depth = 0;
        var i = 0;                               // a UTF-16 code unit
        var n = json.Length;
        while (i < n)
        {
            var c = json[i];

            if (c == '"')
            {
                // copy it to its end
                var start = i;
                i++;
                while (i < n)
                {
                    // Skipping two units steps over an escaped quote, so \" does not end the
                    // string early.
                    if (json[i] == '\\')
                    {
                        i += 2;
                    }
                    else if (json[i] == '"')
                    {
                        break;
                    }
                    else
                    {
                        i++;
                    }
                }

                var contentEnd = i;
                // If the string never closed, i is now past n; HashRange clamps to the length, so
                // a truncated string still hashes without reading out of range.
                i++;                             // past the closing quote
                var k = i;
                while (k < n && char.IsWhiteSpace(json[k]))
                {
                    k++;
                }

                // A string counts as a key only when the next non-space character is a colon; a
                // value "utc" at depth 1 is hashed normally.
                if (depth == 1 && k < n && json[k] == ':')
                {
                    // Compares raw text, so an escaped spelling of utc or date is not recognized
                    // and gets hashed.
                    var inner = contentEnd - start - 1;               // key length, escapes unsupported
                    if ((inner == 3 && json.AsSpan(start + 1, 3).SequenceEqual("utc")) ||
                        (inner == 4 && json.AsSpan(start + 1, 4).SequenceEqual("date")))
                    {
                        // skip the key, the colon, and the value (any JSON VALUE,
                        // not just a string)
                        k++;
                        while (k < n && char.IsWhiteSpace(json[k]))
                        {
                            k++;
                        }

                        // Dropping the member leaves its neighbouring comma in the hashed text,
                        // e.g. {"a":1,"utc":"x"} hashes as {"a":1,}, which is still stable across
                        // ticks.
                        i = SkipJsonValue(json, k);
                        continue;
                    }
                }

                // The whole quoted string, quotes included, is hashed once here; characters
                // between the closing quote and k are hashed on later loop passes.
                HashRange(ref h, json, start, i);
                continue;
            }

            if (c is '[' or '{')
            {
                depth++;
            }
            else if (c is ']' or '}')
            {
                depth--;
            }

            h ^= c;
            h *= prime;
            i++;
        }

        return h;
    }

    private static void HashRange(ref uint h, string json, int from, int to)
    {
        const uint prime = 16777619;
        for (var k = from; k < to && k < json.Length; k++)
        {
            h ^= json[k];
            h *= prime;
        }
    }

    /// <summary>
    /// Index just past one JSON value starting at i — string, bracketed,
    /// or a bare literal. Used to skip WHOLE time-only members. Loose on
    /// purpose: the filter's own fallback is revision-conservative, so
    /// over- or under-skipping fails toward "rev changes", never toward
    /// "stuck view".
    /// </summary>
    private static int SkipJsonValue(string json, int i)
    {
        if (i >= json.Length)
        {
            return i;
        }

        var c = json[i];
        if (c == '"')
        {
            i++;
            while (i < json.Length)
            {
                if (json[i] == '\\')
                {
                    i += 2;
                    continue;
                }

                if (json[i] == '"')
                {
                    return i + 1;
                }

                i++;
            }

            return i;
        }

        if (c is '[' or '{')
        {
            // Only the opening bracket type is counted, so a stray mismatched bracket inside the
            // value cannot end the skip early.
            var open = c;
            var close = c == '{' ? '}' : ']';
            var depth = 0;
            while (i < json.Length)
            {
                if (json[i] == '"')
                {
                    i++;
                    while (i < json.Length)
                    {
                        if (json[i] == '\\')
                        {
                            i += 2;
                            continue;
                        }

                        if (json[i] == '"')
                        {
                            i++;
                            break;
                        }

                        i++;
                    }

                    continue;
                }

                if (json[i] == open)
                {
                    depth++;
                }
                else if (json[i] == close)
                {
                    depth--;
                }

                i++;
                // Depth reaches 1 on the first character, so returning at 0 happens exactly at the
                // matching close.
                if (depth == 0)
                {
                    return i;
                }
            }

            return i;
        }

        // scalar: STOP at the delimiter `,` `]` `}`.
        while (i < json.Length && json[i] is not (',' or ']' or '}'))
        {
            i++;
        }

        return i;
    }

    /// <summary>
    /// The JSON object with its top-level "utc" and "date" members removed.
    /// Empty for blank input; a document that cannot be read this way is
    /// returned unchanged.
    /// </summary>
    public static string WithoutClock(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "";
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            using var stream = new MemoryStream();
            // The writer is disposed before ToArray so its buffered output is flushed into the
            // stream.
            using (var writer = new Utf8JsonWriter(stream))
            {
                // EnumerateObject throws for a non-object root; the catch then returns the input
                // unchanged.
                writer.WriteStartObject();
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (property.NameEquals("utc") || property.NameEquals("date"))
                    {
                        continue;
                    }

                    property.WriteTo(writer);
                }

                writer.WriteEndObject();
            }

            // Output is compact and reserialized, so it differs textually from the input even when
            // no clock key was present.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Whether a snapshot of kind <paramref name="block"/> belongs to view
    /// <paramref name="view"/>. An empty or main view, and an unknown view,
    /// are passed everything, so a sender that predates the field keeps the
    /// ungated contract instead of going silent.
    /// </summary>
    public static bool Wants(string view, string block)
    {
        // Blank and main views bypass the switch; block is not inspected at all in that case.
        if (string.IsNullOrWhiteSpace(view) || view == Main)
        {
            return true;
        }

        return view switch
        {
            Map => block is Map or "psk" or "spots" or "radio" or "identity" or "circuit" or "mods",
            Log => block is "hamlog" or "identity" or "mods",
            Cluster => block is "spots" or "pota" or Cluster or "radio" or "mods",
            _ => true,
        };
    }
}
