using HamCommandCenter.Core;
using HamCommandCenter.Core.Modules;
using HamCommandCenter.Modules;

namespace HamCommandCenter.App;

/// <summary>
/// Module roots: those shipped beside the executable and those installed by the user.
/// </summary>
public static class BundledModules
{
    /// <summary>
    /// The platform's built-in modules, compiled in: the RX desk, the rail's tools (map, log,
    /// cluster) and the hidden device tools (atr, rotor, scu, icom). Every other module comes from
    /// one of the roots below.
    /// </summary>
    public static IEnumerable<ILorralorModule> All() =>
        new ILorralorModule[] { BuiltinDeskModule.Receiver() }.Concat(BuiltinToolModule.All()).Concat(BuiltinToolModule.Plugins());

    public static string UserRoot() => ModulePackages.UserRoot(AppInfo.DataRoot());
    /// <summary>
    /// Resolved against the executable's directory, not the working directory, so launch location
    /// does not matter.
    /// </summary>
    public static string ProgramRoot() => Path.Combine(AppContext.BaseDirectory, "modules");
}
