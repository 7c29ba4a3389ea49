using System.Globalization;
using System.Text.Json;

namespace HamCommandCenter.Core;

/// <summary>One topic of the station's help: a kicker, a title and its blocks ("# " starts a heading,
/// "- " a bullet).</summary>
public sealed record HelpTopic(string Id, string Kicker, string Title, IReadOnlyList<string> Blocks);

/// <summary>
/// The console's texts in English and Spanish, from the tables shipped with Core (Text/en.json,
/// Text/es.json). The preference is "system" (the OS language when it is Spanish, else English), "en"
/// or "es"; a key missing from Spanish falls back to English, and a key missing from both shows as itself.
/// </summary>
public static class I18n
{
    private sealed record Table(Dictionary<string, string> Texts, IReadOnlyList<HelpTopic> Help);

    private static readonly Lazy<Table> En = new(() => Load("en"));
    private static readonly Lazy<Table> Es = new(() => Load("es"));
    private static string _preference = "system";

    public static event Action? Changed;

    /// <summary>"system", "en" or "es".</summary>
    public static string Preference => _preference;

    /// <summary>The language in use: "en" or "es".</summary>
    public static string Code => _preference switch
    {
        "en" or "es" => _preference,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en",
    };

    /// <summary>Switches the language; anything but "en" or "es" follows the system. Raises Changed when it changed.</summary>
    public static void SetPreference(string? preference)
    {
        var p = (preference ?? "").Trim().ToLowerInvariant();
        p = p is "en" or "es" ? p : "system";
        if (p == _preference) return;
        var before = Code;
        _preference = p;
        if (Code != before) Changed?.Invoke();
    }

    private static Table Current => Code == "es" ? Es.Value : En.Value;

    public static string T(string key) => TOr(key, key);

    public static string T(string key, params object?[] args)
    {
        var text = T(key);
        if (args.Length == 0) return text;
        try { return string.Format(CultureInfo.CurrentCulture, text, args); }
        catch (FormatException) { return text; }
    }

    /// <summary>The key's text, or the given fallback when no table holds it.</summary>
    public static string TOr(string key, string fallback) =>
        Current.Texts.TryGetValue(key, out var t) ? t : En.Value.Texts.TryGetValue(key, out var e) ? e : fallback;

    public static IReadOnlyList<HelpTopic> HelpTopics() => Current.Help.Count > 0 ? Current.Help : En.Value.Help;

    private static Table Load(string code)
    {
        using var s = typeof(I18n).Assembly.GetManifestResourceStream($"HamCommandCenter.Core.Text.{code}.json");
        if (s is null) return new Table([], []);
        using var doc = JsonDocument.Parse(s);
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in doc.RootElement.GetProperty("texts").EnumerateObject()) texts[p.Name] = p.Value.GetString() ?? "";
        var help = doc.RootElement.GetProperty("help").EnumerateArray()
            .Select(h => new HelpTopic(h.GetProperty("id").GetString() ?? "", h.GetProperty("kicker").GetString() ?? "",
                h.GetProperty("title").GetString() ?? "", h.GetProperty("blocks").EnumerateArray().Select(b => b.GetString() ?? "").ToArray()))
            .ToArray();
        return new Table(texts, help);
    }
}
