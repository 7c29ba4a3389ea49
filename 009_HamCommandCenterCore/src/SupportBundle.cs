using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

/// <summary>
/// Paquete de soporte: un ZIP con todo lo necesario para diagnosticar un fallo sin pedirle
/// al usuario que explique nada —versión, sistema, ajustes, módulos instalados y los registros—.
///
/// Los secretos **jamás** salen en claro: cualquier ajuste cuyo nombre sugiera una credencial
/// (contiene pass/secret/token/key…) o cuyo valor esté protegido (<c>SecretProtector</c>) se
/// sustituye por <c>(oculto)</c>. De los registros se copian sólo los recientes, abiertos en
/// modo compartido (nunca “en uso”).
/// </summary>
public static class SupportBundle
{
    /// <summary>Tope total de bytes de registros que se copian al paquete.</summary>
    public const long MaxLogBytes = 40L * 1024 * 1024;
    /// <summary>Registros que se consideran recientes.</summary>
    public static readonly TimeSpan RecentLogs = TimeSpan.FromDays(7);

    private static string Hidden => I18n.T("support.hidden");

    /// <summary>Carpetas de la carpeta de datos que se resumen en su totalidad en vez de listarlas fichero a fichero.</summary>
    private static readonly string[] Summed = ["tiles", "maps", "hamlib"];

    /// <summary>Nombres que delatan un secreto, hayan sido guardados aquí o por un módulo.</summary>
    private static readonly Regex SecretName = new(
        @"(pass|pwd|secret|token|apikey|api[._-]?key|cred|cookie|session|auth|bearer|private|\.key$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Si el nombre del ajuste indica que puede contener un secreto.</summary>
    public static bool IsSecretSetting(string key)
        => SecretProtector.IsSecret(key) || SecretName.IsMatch(key);

    /// <summary>Los ajustes en claro línea a línea, escapados para que ningún valor invente líneas.</summary>
    public static string SettingsText(IReadOnlyDictionary<string, string> settings)
    {
        var b = new StringBuilder();
        foreach (var kv in settings.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A secret setting with an empty or null value prints empty rather than the hidden
            // marker, so the bundle shows whether a credential was set at all without revealing
            // it.
            var show = IsSecretSetting(kv.Key) || SecretProtector.IsProtected(kv.Value)
                ? string.IsNullOrEmpty(kv.Value) ? "" : Hidden
                : kv.Value ?? "";
            // Escaping carriage returns and newlines keeps one setting per line; a value holding
            // "a\nb = c" would otherwise look like a second setting named b.
            show = show.Replace("\r", "\\r").Replace("\n", "\\n");
            // Values over 400 characters keep their first 400 plus an ellipsis; this runs after
            // escaping, so each escaped newline counts as two characters.
            if (show.Length > 400)
                show = show[..400] + "…";              // nada lee megabytes
            b.Append(kv.Key).Append(" = ").Append(show).Append('\n');
        }
        return b.ToString();
    }

    /// <summary>Construye el ZIP y devuelve su ruta.</summary>
    public static string Build(string dataRoot, IReadOnlyDictionary<string, string> settings,
                               string outDir, DateTime utcNow, string? extraInfo = null)
    {
        Directory.CreateDirectory(outDir);
        // The timestamp is formatted with the invariant culture and a Z suffix so names sort by
        // time and don't depend on the user's locale.
        var name = "HamConsole-soporte-" + AppBuild.UiVersion + "-"
                   + utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "Z.zip";
        var path = Path.Combine(outDir, name);

        // Create mode fails if a file with this name already exists, for instance two exports
        // within the same second.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Text(zip, "info.txt", InfoText(dataRoot, utcNow, extraInfo));
        Text(zip, "ajustes.txt", SettingsText(settings));
        Text(zip, "modulos.txt", ModulesText(dataRoot));
        Text(zip, "archivos.txt", FilesText(dataRoot));

        var budget = MaxLogBytes;
        var skipped = new List<string>();
        foreach (var file in LogFiles(dataRoot, utcNow))
        {
            // Forward slashes keep ZIP entry paths portable across systems.
            var rel = Path.GetRelativePath(dataRoot, file).Replace('\\', '/');
            long len;
            try { len = new FileInfo(file).Length; }
            catch { continue; }
            // Length is read before copying; a log still being written may grow past it, so the 40
            // MiB cap counts sizes as they were at this moment, not the bytes actually copied.
            if (len > budget)
            {
                skipped.Add($"{rel} ({len.ToString(CultureInfo.InvariantCulture)} bytes)");
                continue;
            }
            // The budget drops only when the copy succeeds, so a log that can't be read leaves
            // room for later ones. A log larger than what remains is listed as skipped, yet
            // smaller ones after it can still fit: with 40 MiB budget, a 30 MiB log then a 15 MiB
            // log skips the second, while a later 5 MiB log is still copied.
            if (CopyShared(zip, file, rel)) budget -= len;
            else skipped.Add($"{rel} {I18n.T("support.unreadable")}");
        }
        if (skipped.Count > 0) Text(zip, "omitidos.txt", string.Join("\n", skipped) + "\n");
        return path;
    }

    /// <summary>Los registros a incluir: primero los <c>radio*.log</c> de la carpeta <c>log</c>, del más
    /// reciente al más antiguo; después el resto de <c>*.log</c> modificados en los últimos días.</summary>
    internal static IEnumerable<string> LogFiles(string dataRoot, DateTime utcNow)
    {
        // With no data folder nothing is yielded, and the bundle simply holds no logs.
        if (!Directory.Exists(dataRoot)) yield break;

        var main = Path.Combine(dataRoot, "log");
        var first = Directory.Exists(main)
            ? Directory.GetFiles(main, "radio*.log", SearchOption.TopDirectoryOnly)
            : Array.Empty<string>();
        foreach (var f in first.OrderByDescending(File.GetLastWriteTimeUtc))
            yield return f;

        IEnumerable<string> rest;
        try
        {
            // Any error while walking the tree, such as an unreadable subfolder, drops the whole
            // recent-log list, not just that folder; the radio logs already yielded above are
            // unaffected.
            rest = Directory.EnumerateFiles(dataRoot, "*.log", SearchOption.AllDirectories)
                .Where(f => !first.Contains(f, StringComparer.OrdinalIgnoreCase))
                .Where(f => utcNow - File.GetLastWriteTimeUtc(f) <= RecentLogs)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();
        }
        catch
        {
            rest = Array.Empty<string>();
        }
        foreach (var f in rest) yield return f;
    }

    private static string InfoText(string dataRoot, DateTime utcNow, string? extra)
    {
        var b = new StringBuilder();
        b.Append("Ham Console ").Append(AppBuild.UiVersion).Append('\n');
        b.Append(I18n.T("support.exported")).Append(": ").Append(utcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC\n");
        b.Append(I18n.T("support.system")).Append(": ").Append(RuntimeInformation.OSDescription)
         .Append(" (").Append(RuntimeInformation.OSArchitecture).Append(")\n");
        b.Append(".NET: ").Append(RuntimeInformation.FrameworkDescription)
         .Append(' ').Append(RuntimeInformation.ProcessArchitecture).Append('\n');
        b.Append(I18n.T("support.dataRoot")).Append(": ").Append(dataRoot).Append('\n');
        if (!string.IsNullOrWhiteSpace(extra))
            b.Append('\n').Append(extra.TrimEnd()).Append('\n');
        return b.ToString();
    }

    /// <summary>Qué trae <c>modules/</c> (también el que ya traía el instalador dentro de su carpeta) y dónde no
    /// puede leerse la versión: la ayuda más habitual es un módulo obsoleto o uno a medias.</summary>
    internal static string ModulesText(string dataRoot)
    {
        var b = new StringBuilder();
        string[] dirs =
        [
            Path.Combine(dataRoot, "modules"),
            Path.Combine(AppContext.BaseDirectory, "modules"),
        ];
        foreach (var dir in dirs)
        {
            b.Append(dir).Append('\n');
            if (!Directory.Exists(dir)) { b.Append("  ").Append(I18n.T("support.missing")).Append('\n'); continue; }
            foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var mf = Path.Combine(sub, "module.json");
                var line = "  " + Path.GetFileName(sub);
                try
                {
                    if (File.Exists(mf))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(mf));
                        var root = doc.RootElement;
                        // Missing or non-string fields print as empty, so a numeric version shows
                        // as "version=" instead of failing the whole line.
                        string S(string p) => root.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                        line += "  id=" + S("id") + "  version=" + S("version") + "  core=" + S("core");
                    }
                    else line += "  " + I18n.T("support.noManifest");
                }
                catch (Exception ex) { line += "  (" + I18n.T("support.badManifest") + ": " + ex.GetType().Name + ")"; }
                b.Append(line).Append('\n');
            }
        }
        var enabled = Path.Combine(dataRoot, "modules", "enabled.json");
        if (File.Exists(enabled))
        {
            // enabled.json is copied verbatim; an unreadable file is silently left out.
            try { b.Append("\nenabled.json\n").Append(File.ReadAllText(enabled)).Append('\n'); } catch { }
        }
        return b.ToString();
    }

    /// <summary>Lo que ocupa la carpeta de datos: rutas y tamaños con marca de tiempo, sin abrir nada.</summary>
    internal static string FilesText(string dataRoot)
    {
        var sb = new StringBuilder();
        sb.Append(dataRoot).Append('\n');
        if (!Directory.Exists(dataRoot)) return sb.Append("  ").Append(I18n.T("support.missing")).Append('\n').ToString();

        // Las carpetas de mapas y tiles se cuentan y se suman, no se vuelcan fichero a fichero (son miles).
        int lines = 0;
        void Walk(DirectoryInfo dir, string rel)
        {
            FileInfo[] files;
            DirectoryInfo[] subs;
            try { files = dir.GetFiles(); subs = dir.GetDirectories(); }
            catch (Exception ex) { sb.Append("  ").Append(rel).Append("/ (").Append(I18n.T("support.unreadableDir")).Append(": ").Append(ex.GetType().Name).Append(')').Append('\n'); return; }
            foreach (var f in files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The counter is shared across the whole recursion, so once 5000 files are listed
                // every further Walk stops at its first file; subfolders are still visited and
                // summed folders still printed.
                if (++lines > 5000) return;
                sb.Append("  ").Append(rel.Length > 0 ? rel + "/" : "").Append(f.Name).Append("  ")
                  .Append(f.Length.ToString(CultureInfo.InvariantCulture)).Append(" B  ")
                  .Append(f.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append('Z').Append('\n');
            }
            foreach (var d in subs.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                var r = rel.Length > 0 ? rel + "/" + d.Name : d.Name;
                // Only top-level tiles, maps and hamlib folders are summarised; a folder with one
                // of those names deeper down is listed file by file.
                if (rel.Length == 0 && Summed.Contains(d.Name, StringComparer.OrdinalIgnoreCase))
                {
                    long n = 0, bytes = 0;
                    // A failure partway through keeps the counts gathered so far, so the totals
                    // may be partial without any notice.
                    try { foreach (var f in d.EnumerateFiles("*", SearchOption.AllDirectories)) { n++; bytes += f.Length; } } catch { }
                    sb.Append("  ").Append(r).Append("/  ").Append(n.ToString(CultureInfo.InvariantCulture))
                      .Append(' ').Append(I18n.T("support.files")).Append(", ").Append(bytes.ToString(CultureInfo.InvariantCulture)).Append(" B").Append('\n');
                    continue;
                }
                Walk(d, r);
            }
        }
        Walk(new DirectoryInfo(dataRoot), "");
        if (lines > 5000) sb.Append("  … ").Append(I18n.T("support.cut")).Append('\n');
        return sb.ToString();
    }

    private static void Text(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte-order mark so the text files open cleanly in plain tools.
        using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        w.Write(text);
    }

    /// <summary>Copia un registro abriéndolo compartido (puede estar escribiéndose). El contenido es lo
    /// que ya está en disco.</summary>
    private static bool CopyShared(ZipArchive zip, string file, string rel)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the program keep writing or rotating the log while
            // it is copied.
            using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dst = zip.CreateEntry("datos/" + rel, CompressionLevel.Optimal).Open();
            src.CopyTo(dst);
            return true;
        }
        catch { return false; }
    }
}
