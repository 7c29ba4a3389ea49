using System.Text.Json;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace SentinelLogBook.Data;

/// <summary>
/// EF converters that store lists and maps as one JSON text column, with comparers that look at the
/// contents, so a change inside a list or map is saved.
/// </summary>
public static class JsonConverters
{
    private static readonly JsonSerializerOptions Options = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    private static T Read<T>(string? json) where T : new()
    {
        if (string.IsNullOrWhiteSpace(json)) return new T();
        try { return JsonSerializer.Deserialize<T>(json, Options) ?? new T(); }
        catch (JsonException) { return new T(); }
    }

    public static readonly ValueConverter<List<string>, string> StringList =
        new(v => Write(v), s => Read<List<string>>(s));

    public static readonly ValueComparer<List<string>> StringListComparer =
        new((a, b) => Write(a) == Write(b), v => Write(v).GetHashCode(), v => v.ToList());

    public static readonly ValueConverter<Dictionary<string, string>, string> StringMap =
        new(v => Write(v), s => Read<Dictionary<string, string>>(s));

    public static readonly ValueComparer<Dictionary<string, string>> StringMapComparer =
        new((a, b) => Write(a) == Write(b), v => Write(v).GetHashCode(), v => new Dictionary<string, string>(v));

    public static readonly ValueConverter<Dictionary<string, object?>, string> ObjectMap =
        new(v => Write(v), s => ReadObjectMap(s));

    public static readonly ValueComparer<Dictionary<string, object?>> ObjectMapComparer =
        new((a, b) => Write(a) == Write(b), v => Write(v).GetHashCode(), v => ReadObjectMap(Write(v)));

    /// <summary>A JSON object as plain values: strings, whole numbers as long, others as double,
    /// booleans, null; nested objects and arrays stay JSON elements.</summary>
    private static Dictionary<string, object?> ReadObjectMap(string? json)
    {
        var raw = Read<Dictionary<string, JsonElement>>(json);
        var map = new Dictionary<string, object?>(raw.Count);
        foreach (var (key, e) in raw)
            map[key] = e.ValueKind switch
            {
                JsonValueKind.String => e.GetString(),
                JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => e.Clone(),
            };
        return map;
    }
}
