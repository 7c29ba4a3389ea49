using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules
{
    // <summary>
    // Takes modules in and puts them out, plus the little there is to
    // recognise one. The package is a zip with .hccmod on it and module.json at
    // its root. Installs and removals are staged and applied at the next start,
    // before anything is loaded.
    // </summary>
    public static class ModulePackages
    {
        public const string Extension = ".hccmod";

        /// <summary>Where staged installs and removal markers wait for the next start.</summary>
        const string PendingDir = ".pending";

        /// <summary>What the operator has turned off.</summary>
        const string DisabledFile = "disabled.json";

        /// <summary>What the operator has turned ON, for things that ship off.</summary>
        const string EnabledFile = "enabled.json";

        /// <summary>.remove per module.</summary>
        const string RemoveSuffix = ".remove";

        /// <summary>.on per module.</summary>
        const string OnSuffix = ".on";

        /// <summary>A package is a zip; at most 256 MB unpacked.</summary>
        public const long MaxUnpackedBytes = 256L * 1024 * 1024;

        /// <summary>The choice the installer left in the program folder.</summary>
        const string SetupChoiceFile = "setup-choice.txt";

        /// <summary>The stamp of the last setup choice applied.</summary>
        const string SetupAppliedFile = "setup-applied.txt";

        /// <summary>
        /// True once the operator has dealt with <paramref name="id"/> by
        /// name — turned it on, turned it off, or installed it.
        /// </summary>
        public static bool Decided(string userRoot, string id)
        {
            // Ids are compared trimmed and lower-cased, matching how the lists store them.
            id = (id ?? "").Trim().ToLowerInvariant();
            return ReadList(userRoot, EnabledFile).Contains(id)
                || ReadList(userRoot, DisabledFile).Contains(id)
                || InstalledByOperator(userRoot, id);
        }

        public static bool InstalledByOperator(string userRoot, string id)
            => File.Exists(Path.Combine(userRoot, (id ?? "").Trim().ToLowerInvariant(), "module.json"));

        public static string UserRoot(string dataRoot) => Path.Combine(dataRoot, "modules");

        /// <summary>
        /// What is turned off: the operator's own list, and every
        /// default-off module until the operator has switched it on or
        /// installed it.
        /// </summary>
        public static IReadOnlySet<string> Disabled(string userRoot)
        {
            var set = ReadList(userRoot, DisabledFile);
            var enabled = ReadList(userRoot, EnabledFile);
            foreach (var id in DefaultOff)
                if (!enabled.Contains(id) && !InstalledByOperator(userRoot, id)) set.Add(id);
            return set;
        }

        static HashSet<string> ReadList(string userRoot, string file)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var path = Path.Combine(userRoot, file);
                if (File.Exists(path))
                    foreach (var id in JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? Array.Empty<string>())
                        if (!string.IsNullOrWhiteSpace(id)) set.Add(id.Trim().ToLowerInvariant());
            }
            catch { }
            return set;
        }

        static void WriteList(string userRoot, string fileName, IEnumerable<string> ids)
        {
            Directory.CreateDirectory(userRoot);
            var path = Path.Combine(userRoot, fileName);
            // The list is written to a ".tmp" file first and then moved over the real one. A crash
            // mid-write leaves the old list whole, never a truncated JSON file.
            File.WriteAllText(path + ".tmp",
                JsonSerializer.Serialize(ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray()));
            File.Move(path + ".tmp", path, overwrite: true);
        }

        /// <summary>Write the operator's choice. Manifest defaults stay where they are.</summary>
        public static void SetEnabled(string userRoot, string id, bool enabled)
        {
            id = (id ?? "").Trim().ToLowerInvariant();
            if (id.Length == 0) return;
            var disabled = ReadList(userRoot, DisabledFile);
            // disabled.json is always rewritten, even when nothing changed.
            if (enabled) disabled.Remove(id); else disabled.Add(id);
            WriteList(userRoot, DisabledFile, disabled);

            // DEFAULT-OFF modules keep a list of their own: turning one ON is
            // an entry in enabled.json, because being off is their default.
            if (DefaultOff.Contains(id))
            {
                var on = ReadList(userRoot, EnabledFile);
                if (enabled) on.Add(id); else on.Remove(id);
                WriteList(userRoot, EnabledFile, on);
            }
        }

        /// <summary>
        /// Applies the module choices the installer left, once per stamp:
        /// each "on" or "off" line is written into the module lists as the
        /// operator's own choice. A bad line is skipped, and a failure here
        /// never stops a start.
        /// </summary>
        public static IReadOnlyList<string> ApplySetupChoice(string programRoot, string userRoot)
        {
            var notes = new List<string>();
            try
            {
                var choice = Path.Combine(programRoot, SetupChoiceFile);
                if (!File.Exists(choice)) return notes;

                // The "stamp" line names the run this choice is for, and the
                // applied file holds the last stamp applied, so the same
                // choice is not applied twice.
                var lines = File.ReadAllLines(choice);
                // The stamp is the whole trimmed line, "stamp " prefix included. If no stamp line
                // exists, the stamp is empty, the early return never fires, and the choice is
                // applied again at every start.
                var stamp = lines.FirstOrDefault(l => l.StartsWith("stamp ", StringComparison.OrdinalIgnoreCase))?.Trim() ?? "";
                var done = Path.Combine(userRoot, SetupAppliedFile);
                if (stamp.Length > 0 && File.Exists(done) && File.ReadAllText(done).Trim() == stamp)
                    return notes;

                foreach (var line in lines)
                {
                    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    // "on" and "off" must be lower case. Any other line is skipped here, the stamp
                    // line included.
                    if (parts.Length != 2 || parts[0] is not ("on" or "off")) continue;
                    SetEnabled(userRoot, parts[1], enabled: parts[0] == "on");
                    // A note is recorded for every accepted line, even one whose id SetEnabled
                    // ignored for being blank.
                    notes.Add(parts[0] + " " + parts[1].Trim().ToLowerInvariant());
                }
                // The applied stamp is written even when no line applied, so the same stamp is
                // skipped next time.
                Directory.CreateDirectory(userRoot);
                File.WriteAllText(done, stamp);
            }
            catch { /* never stops a start */ }
            return notes;
        }

        /// <summary>The manifest of a package, read without unpacking it all.</summary>
        public static ModuleManifest Peek(string package)
        {
            using var zip = ZipFile.OpenRead(package);
            var entry = zip.GetEntry("module.json")
                ?? throw new InvalidDataException("module.json is not at the root of the package");
            using var reader = new StreamReader(entry.Open());
            return ModuleManifest.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Drop a package in; it takes effect the next start, because the
        /// files the running copy holds open cannot be removed out from under it.
        /// </summary>
        /// <returns>The manifest of what was dropped in.</returns>
        public static Installed Install(string package, string userRoot, string coreVersion)
        {
            if (!File.Exists(package)) throw new FileNotFoundException("package not found", package);

            using var zip = ZipFile.OpenRead(package);
            ModuleManifest manifest;
            using (var reader = new StreamReader((zip.GetEntry("module.json")
                    ?? throw new InvalidDataException("module.json is not at the root of the package")).Open()))
                manifest = ModuleManifest.Parse(reader.ReadToEnd());

            // The id becomes a folder name, so it may not contain separators and may not be "." or
            // "..".
            if (!IsFolderName(manifest.Id))
                throw new InvalidDataException($"module id \"{manifest.Id}\" is not a plain folder name");

            if (!manifest.FitsCore(coreVersion))
                throw new InvalidDataException($"{manifest.Id} needs core {manifest.Core}, this is {coreVersion}");

            // A page-only module names no assembly; the desk check stands in
            // for it, and zip members are '/'-separated whatever the host.
            if (string.IsNullOrWhiteSpace(manifest.Assembly))
            {
                // The desk path is looked up with '/' separators, because zip entry names use
                // them.
                if (manifest.Ui is not { } deskUi || zip.GetEntry(deskUi.Desk.Replace('\\', '/')) is null)
                    throw new InvalidDataException("module.json names no assembly and the package has no ui.desk page");
            }
            else if (zip.GetEntry(Path.GetFileName(manifest.Assembly)) is null)
                throw new InvalidDataException($"{manifest.Assembly} is not in the package");

            // A package may not carry its own copy of the contract — a module
            // compiled against a different one is not a module.
            if (zip.GetEntry(typeof(ILorralorModule).Assembly.GetName().Name + ".dll") is not null)
                throw new InvalidDataException("a package cannot carry the module contract");

            long total = 0;
            // This sums the unpacked lengths the zip entries declare, before anything is written.
            // For example, three entries of 100 MB each come to 300 MB, and the package is
            // refused.
            foreach (var entry in zip.Entries) total += entry.Length;
            if (total > MaxUnpackedBytes)
                throw new InvalidDataException($"package is larger than {MaxUnpackedBytes / 1024 / 1024} MB unpacked");

            var pending = Path.Combine(userRoot, PendingDir);
            var staged = Path.Combine(pending, manifest.Id);

            // Extracted into a .tmp beside the staged folder first, and only
            // then does an earlier staged copy come away, so a failed
            // extraction never leaves a half-filled staging folder behind.
            var stagedTmp = staged + ".tmp";
            TryDelete(stagedTmp);
            Directory.CreateDirectory(stagedTmp);
            var root = Path.GetFullPath(stagedTmp) + Path.DirectorySeparatorChar;
            try
            {
                foreach (var entry in zip.Entries)
                {
                    // A target must start with the staging root plus a trailing separator, so an
                    // entry such as "../x.tmp2/file" cannot pass by sharing the folder name as a
                    // prefix. The match ignores case.
                    var target = Path.GetFullPath(Path.Combine(stagedTmp, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("package path leaves its folder: " + entry.FullName);
                    // Entries that end in a separator are folders. They are created rather than
                    // extracted.
                    if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
                // The earlier staged copy is removed only after the new extraction has succeeded.
                // TryDelete is best effort, so if it fails, the Move below throws and the cleanup
                // runs.
                TryDelete(staged);
                Directory.Move(stagedTmp, staged);

                // A removal marker left for this module would delete the very
                // files this package just brought in at the next start, so the
                // install wins.
                TryDeleteFile(Path.Combine(pending, manifest.Id + RemoveSuffix));
            }
            catch
            {
                TryDelete(stagedTmp);
                throw;
            }
            return new Installed(manifest, staged);
        }

        /// <summary>
        /// Mark a module for removal at the next start. Only what the
        /// operator put there; anything else is refused.
        /// </summary>
        public static void Remove(string userRoot, string id)
        {
            id = (id ?? "").Trim().ToLowerInvariant();
            if (id.Length == 0) return;
            // An id may be removed if it has a folder under userRoot or a staged install. Ids with
            // neither are refused, default-off modules included.
            if (!IsFolderName(id)
                || (!Directory.Exists(Path.Combine(userRoot, id))
                    && !Directory.Exists(Path.Combine(userRoot, PendingDir, id))))
                throw new InvalidOperationException($"{id} was not installed by the operator");

            var dir = Path.Combine(userRoot, PendingDir);
            Directory.CreateDirectory(dir);
            // A staged install of this id is thrown away, so the next start does not lay it in
            // after the removal.
            TryDelete(Path.Combine(dir, id));   // an install that never applied
            File.WriteAllText(Path.Combine(dir, id + RemoveSuffix), "");
        }

        /// <summary>
        /// Run the uninstaller found in the module's folder, while the folder
        /// is still there. Best effort: a module without one, or one that
        /// does not run, still gets its folder deleted.
        /// </summary>
        static bool RunUninstaller(string folder, Action<string>? log)
        {
            var unins = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "unins*.exe").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
            // The uninstaller is chosen as the first "unins*.exe" in ordinal order. It runs only
            // on Windows, and the return value reports only whether it was started.
            if (unins is null || !OperatingSystem.IsWindows()) return false;
            try
            {
                using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = unins,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                // The wait stops after 60 seconds. The uninstaller may still be running when its
                // folder is deleted, and the log then says "timeout".
                proc?.WaitForExit(60_000);
                log?.Invoke("module uninstaller " + Path.GetFileName(folder) + " exit " + (proc?.HasExited == true ? proc.ExitCode.ToString() : "timeout"));
                return true;
            }
            catch (Exception ex) { log?.Invoke("module uninstaller " + Path.GetFileName(folder) + ": " + ex.Message); return false; }
        }

        /// <summary>What is waiting to be done to the user modules folder.</summary>
        public static IReadOnlySet<string> Pending(string userRoot)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dir = Path.Combine(userRoot, PendingDir);
            if (!Directory.Exists(dir)) return ids;
            foreach (var d in Directory.GetDirectories(dir))
                if (!d.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) ids.Add(Path.GetFileName(d));
            foreach (var marker in Directory.GetFiles(dir, "*" + RemoveSuffix))
                ids.Add(Path.GetFileNameWithoutExtension(marker));
            return ids;
        }

        /// <summary>
        /// Lay the drops in, before anything is loaded or listed. A module
        /// that will not move is left where it is, with the reason returned —
        /// refusing to start is never the answer to a module that cannot be moved.
        /// </summary>
        public static IReadOnlyList<string> ApplyPending(string userRoot, Action<string>? log = null)
        {
            var notes = new List<string>();
            var dir = Path.Combine(userRoot, PendingDir);
            if (!Directory.Exists(dir)) return notes;

            // Turn-on markers first, then removals, then staged installs, so
            // an install staged after a removal is not undone by it.
            foreach (var marker in Directory.GetFiles(dir, "*" + OnSuffix))
            {
                // An ".on" marker takes the id off disabled.json, and for a default-off module
                // also adds it to enabled.json, so the module is turned on.
                var id = Path.GetFileNameWithoutExtension(marker).Trim().ToLowerInvariant();
                try
                {
                    var disabled = ReadList(userRoot, DisabledFile);
                    if (disabled.Remove(id)) WriteList(userRoot, DisabledFile, disabled);
                    if (DefaultOff.Contains(id))
                    {
                        var on = ReadList(userRoot, EnabledFile);
                        if (on.Add(id)) WriteList(userRoot, EnabledFile, on);
                    }
                    File.Delete(marker);
                    log?.Invoke("module " + id + " turned on by its installer");
                }
                catch (Exception ex) { notes.Add(id + ": " + ex.Message); }
            }

            foreach (var marker in Directory.GetFiles(dir, "*" + RemoveSuffix))
            {
                var id = Path.GetFileNameWithoutExtension(marker);
                try
                {
                    // The module's own uninstaller runs while its folder still
                    // has the files it lists; the folder delete below covers
                    // whatever it leaves.
                    RunUninstaller(Path.Combine(userRoot, id), log);
                    // Strict, so a folder that cannot be deleted throws. The marker then stays,
                    // and the removal is tried again at the next start.
                    TryDelete(Path.Combine(userRoot, id), strict: true);
                    File.Delete(marker);
                    log?.Invoke("module " + id + " removed");
                }
                catch (Exception ex) { notes.Add(id + ": " + ex.Message); }
            }

            foreach (var staged in Directory.GetDirectories(dir))
            {
                var id = Path.GetFileName(staged);
                // A leftover ".tmp" folder is an extraction that Install did not finish. It is
                // deleted, never moved into place.
                if (id.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) { TryDelete(staged); continue; }
                var target = Path.Combine(userRoot, id);
                try
                {
                    // Strict for the same reason. A module folder that is still locked stops the
                    // move and is reported, and the staged copy waits for a later start.
                    TryDelete(target, strict: true);
                    Directory.Move(staged, target);
                    log?.Invoke("module " + id + " installed");
                }
                catch (Exception ex) { notes.Add(id + ": " + ex.Message); }
            }
            return notes;
        }

        static void TryDelete(string dir, bool strict = false)
        {
            // Best effort unless strict: ApplyPending passes strict so that a
            // folder which cannot be deleted is reported instead of skipped.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
            catch when (!strict) { }
        }
        static void TryDeleteFile(string file) { try { if (File.Exists(file)) File.Delete(file); } catch { } }

        /// <summary>A module id names exactly one folder directly under its parent.</summary>
        static bool IsFolderName(string? id)
            => !string.IsNullOrWhiteSpace(id)
                && id is not ("." or "..")
                && Path.GetFileName(id) == id
                && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

        /// <summary>
        /// A package dropped in: the manifest, and the staged folder named
        /// after the module that the next start moves into place.
        /// </summary>
        /// <param name="Manifest">The package's own declaration.</param>
        /// <param name="Folder">Where the staged files are.</param>
        public sealed record Installed(ModuleManifest Manifest, string Folder);

        /// <summary>
        /// Modules that ship turned off: off until the operator turns them
        /// on or installs them.
        /// </summary>
        public static readonly IReadOnlySet<string> DefaultOff =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "atr", "rotor", "scu", "icom" };
    }
}
