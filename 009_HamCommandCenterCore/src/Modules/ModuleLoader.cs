using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules;

/// <summary>Finds the modules installed in module folders and loads them, each DLL in a context of its own.</summary>
public static partial class ModuleLoader
{
    /// <summary>Installed modules live in <c>modules\</c> in the data folder, when there is one, and in
    /// <c>modules\</c> beside the executable.</summary>
    public static IEnumerable<string> DefaultRoots(string? dataRoot)
    {
        if (!string.IsNullOrWhiteSpace(dataRoot)) yield return Path.Combine(dataRoot, "modules");
        yield return Path.Combine(AppContext.BaseDirectory, "modules");
    }

    /// <summary>Finds the modules installed under those roots. One that will not load — bad manifest, wrong core
    /// version, a DLL referencing the host's own assemblies, no <see cref="ILorralorModule"/> — is reported, and the
    /// program goes on: a module that will not run has no reason to hold the rest down.
    ///
    /// A module's DLL is loaded into a <c>ModuleLoadContext</c>, which takes the module's own dependencies from its
    /// folder and refuses <see cref="Forbidden">the host's own assemblies</see>; a DLL that references one of those
    /// is refused as well (<see cref="ForbiddenReference"/>).
    /// <paramref name="disabled"/> are the modules the user has switched off — listed, not run.</summary>
    public static Result Load(IEnumerable<string> roots, System.Action<string>? log = null, IReadOnlySet<string>? disabled = null)
    {
        var problems = new List<string>();
        var off = new List<Off>();
        var found = new List<Found>();
        // Roots are searched in order and the first folder to claim an id wins; a later folder
        // with the same id is logged and skipped, not reported as a problem.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            string[] modules;
            try { modules = Directory.GetDirectories(root); } catch (Exception e) { problems.Add($"{root}: {e.Message}"); continue; }
            // Sorting makes the load order, and which duplicate is kept, the same on every run
            // whatever order the file system returns.
            Array.Sort(modules, StringComparer.OrdinalIgnoreCase);
            foreach (var dir in modules)
            {
                var manifestPath = Path.Combine(dir, "module.json");
                var folder = Path.GetFileName(dir);
                // Dot folders and folders without module.json are skipped silently, not reported.
                if (folder.StartsWith('.') || !File.Exists(manifestPath)) continue;
                try
                {
                    var manifest = ModuleManifest.Parse(File.ReadAllText(manifestPath));
                    // The id must match the folder name, ignoring case, so the id can be found
                    // again from the folder alone.
                    if (!string.Equals(manifest.Id, folder, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"folder is {folder} but module.json says {manifest.Id}");
                    if (seen.Contains(manifest.Id))
                    { log?.Invoke($"module {manifest.Id} in {dir} skipped: already found"); continue; }
                    // The off check comes before the manifest problem and core version checks, so
                    // a module the user switched off is listed even when it would fail to load.
                    if (disabled != null && disabled.Contains(manifest.Id))
                    {   // switched off by the user: found, named, not run
                        // A switched-off id is still marked seen, so a second copy in a later root
                        // cannot run in its place.
                        seen.Add(manifest.Id);
                        off.Add(new Off(manifest.Id, dir, manifest));
                        log?.Invoke($"module {manifest.Id} is off");
                        continue;
                    }
                    var problem = manifest.Problem();
                    if (problem != null) throw new InvalidDataException(problem);
                    if (!manifest.FitsCore("3.0.45")) throw new InvalidDataException($"needs core {manifest.Core}, this is 3.0.45");

                    if (manifest.Ui is { } ui)
                        foreach (var page in new[] { ui.Desk, ui.Strip, ui.Side?.Page })
                            if (page is { Length: > 0 } && !File.Exists(Path.Combine(dir, page.Replace('/', Path.DirectorySeparatorChar))))
                                throw new FileNotFoundException($"ui page {page} is missing");

                    var entry = EntryAssembly(dir, manifest);
                    ILorralorModule module;
                    if (entry != null)
                    {
                        module = Create(dir, entry);
                        // The id the module's own code reports must agree with its module.json, or
                        // the module is refused.
                        if (!string.Equals(module.Manifest.Id, manifest.Id, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException($"{Path.GetFileName(entry)} is module {module.Manifest.Id}, not {manifest.Id}");
                    }
                    else if (manifest.Ui != null)
                        module = new WebDeskModule(manifest);
                    else
                        continue;   // a folder that is neither: not a module yet, says nothing

                    // An id is marked seen only after it loads; one that fails can still be loaded
                    // from a later root.
                    seen.Add(manifest.Id);
                    found.Add(new Found(manifest.Id, dir, module) { Json = manifest });
                    log?.Invoke($"module {manifest.Id} {module.Manifest.Version} found in {dir}");
                }
                catch (Exception e)
                {
                    // A module constructor that throws arrives wrapped in
                    // TargetInvocationException; the inner message says more about why.
                    var why = $"{folder}: {(e is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner.Message : e.Message)}";
                    problems.Add(why);
                    log?.Invoke($"module {why}");
                }
            }
        }
        return new Result(found, problems) { TurnedOff = off };
    }

    /// <summary>The one DLL a module ships: the name its <c>module.json</c> gives, else the only one carrying the
    /// module's prefix.</summary>
    private static string? EntryAssembly(string dir, ModuleManifest manifest)
    {
        if (!string.IsNullOrWhiteSpace(manifest.Assembly))
        {
            // GetFileName strips any folder part, so a named assembly is always looked for
            // directly in the module's folder.
            var named = Path.GetFileName(manifest.Assembly.Trim());
            var path = Path.Combine(dir, named);
            return File.Exists(path) ? path : throw new FileNotFoundException($"{named} is missing");
        }
        var odd = Directory.GetFiles(dir, "Lorralor.Module.*.dll");
        // With no assembly named, exactly one Lorralor.Module.*.dll is needed; none means a UI-only
        // module or not a module, and several is an error.
        return odd.Length switch { 0 => null, 1 => odd[0], _ => throw new InvalidDataException("several Lorralor.Module.*.dll; module.json must name its assembly") };
    }

    /// <summary>The host's own assemblies a module DLL must not reference.</summary>
    public static readonly IReadOnlySet<string> Forbidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "HamCommandCenter.Core", "HamCommandCenter.App", "HamCommandCenter.Host", "Lorralor.Log.Engine", "Lorralor.DigiHunter.Engine", "IcomLink", "IcomWsjtBridge" };

    /// <summary>The assemblies the program itself provides: a module gets the program's copy of these, never one
    /// from its own folder.</summary>
    private static readonly HashSet<string> Program = ProgramAssemblies();

    /// <summary>The runtime's trusted platform assemblies, every assembly the default context has loaded, and the
    /// module contracts.</summary>
    private static HashSet<string> ProgramAssemblies()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The trusted platform list is one string of paths joined by the path separator; only the
        // file names without extension are kept.
        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string list)
            foreach (var path in list.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                names.Add(Path.GetFileNameWithoutExtension(path));
        // Taken once when the class is first used, so an assembly the default context loads later
        // is not in this set.
        foreach (var assembly in AssemblyLoadContext.Default.Assemblies)
            if (assembly.GetName().Name is { } name) names.Add(name);
        // Added so the contract assembly is shared with the host even if the default context has
        // not loaded it yet when this set is built.
        names.Add(typeof(ILorralorModule).Assembly.GetName().Name!);
        return names;
    }

    /// <summary>Resolves a module's dependencies: the host's own assemblies are refused, the program's are left to
    /// the default context, and anything else is taken from the module's folder.</summary>
    private sealed partial class ModuleLoadContext : AssemblyLoadContext
    {
        private string dir;

        public ModuleLoadContext(string dir) : base(Path.GetFileName(dir)) => this.dir = dir;

        protected override Assembly? Load(AssemblyName name)
        {
            // Checked before the Program set, so a host assembly is refused even when the default
            // context has already loaded it and it would otherwise be shared.
            if (name.Name != null && Forbidden.Contains(name.Name))
                throw new FileLoadException($"{name.Name} is the program's own: a module reaches the radio only through RADIO's contract");
            // Returning null hands resolution to the default context, so the module and the
            // program share one copy of these types; a second copy from the module's folder would
            // make the module's ILorralorModule a different type from the host's.
            if (name.Name == null || Program.Contains(name.Name)) return null;
            var path = Path.Combine(dir, $"{name.Name}.dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }

        /// <summary>A native library the module ships in its folder is loaded from there by its full path, by the
        /// name as given or with <c>.dll</c> added. A name with no file answers 0 and resolves as usual.</summary>
        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            foreach (var name in new[] { unmanagedDllName, unmanagedDllName + ".dll" })
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path)) return LoadUnmanagedDllFromPath(path);
            }
            // Zero tells the runtime to go on with its normal native search.
            return IntPtr.Zero;
        }
    }

    /// <summary>Names the first forbidden assembly the given one references, as the reason to refuse it;
    /// <c>null</c> when it references none.</summary>
    public static string? ForbiddenReference(Assembly asm) =>
        asm.GetReferencedAssemblies().FirstOrDefault(n => n.Name is { } name && Forbidden.Contains(name)) is { Name: { } used }
            ? $"{Path.GetFileName(asm.Location)} references {used}: a module reaches the radio only through RADIO's contract"
            : null;

    private static ILorralorModule Create(string dir, string dll)
    {
        // Each module DLL gets a context of its own, so two modules can carry different versions
        // of the same dependency.
        var alc = new ModuleLoadContext(dir);
        Assembly asm = alc.LoadFromAssemblyPath(Path.GetFullPath(dll));
        // Checked right after loading and before any type is touched, so a DLL naming a host
        // assembly is refused even if the context never has to resolve it.
        if (ForbiddenReference(asm) is { } refused) throw new InvalidDataException(refused);
        Type[] types;
        try { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t is not null).ToArray()!; }
        // The first concrete class implementing ILorralorModule with a public empty constructor is
        // taken; any others are ignored.
        var type = types.FirstOrDefault(t => t is { IsClass: true, IsAbstract: false } && typeof(ILorralorModule).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) is not null)
                   ?? throw new InvalidDataException($"{Path.GetFileName(dll)} has no module (ILorralorModule with an empty constructor)");
        return (ILorralorModule)Activator.CreateInstance(type)!;
    }

    public sealed record Found(string Id, string Folder, ILorralorModule Module)
    {
        /// <summary>What the module's <c>module.json</c> said.</summary>
        public ModuleManifest? Json { get; init; }
    }
    /// <summary>A module found but switched off by the user: listed, not run.</summary>
    public sealed record Off(string Id, string Folder, ModuleManifest Manifest);

    public sealed record Result(IReadOnlyList<Found> Modules, IReadOnlyList<string> Problems)
    {
        /// <summary>Found and switched off — listed, not run.</summary>
        public IReadOnlyList<Off> TurnedOff { get; init; } = [];
    }
}
