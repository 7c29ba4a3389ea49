using System;
using System.Runtime.CompilerServices;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

/// <summary>
/// Wires the vendored logging engine's neutral boundaries to the app: the localizer, the data root,
/// geography, and — because the clean engine ships no award model — the award knowledge
/// injected as the <see cref="IAwardIndex"/> factory, the DXCC entity resolver, and the log-mode
/// normaliser. <see cref="OnLoad"/> runs before the entry point or any engine access.
/// </summary>
public static class EngineHooks
{
    /// <summary>
    /// The runtime calls this once when the assembly loads, so every engine hook is set before the
    /// entry point or any engine type runs.
    /// </summary>
    [ModuleInitializer]
    internal static void OnLoad() => Install();

    public static void Install()
    {
        AudioText.Lookup = I18n.T;
        // An empty argument list goes to the single-argument overload, so keys without
        // placeholders are never run through formatting.
        LogEngineHost.Text = (key, args) => args.Length == 0 ? I18n.T(key) : I18n.T(key, args);
        LogEngineHost.DataRootPath = AppInfo.DataRoot;
        LogEngineHost.Name = "Ham Console";
        LogEngineHost.Version = "3.0.45";
        LogEngineHost.UserAgent = "HamConsole/3.0.45 (amateur-radio; retrieve-query)";
        LogEngineHost.DefaultUrl = "http://127.0.0.1:8000";
        LogEngineHost.DefaultKey = "dev-key-change-me";
        LogEngineHost.OpenUri = AppInfo.TryOpenUri;
        LogEngineHost.BandName = Geo.BandName;
        LogEngineHost.NormBand = Geo.NormBand;
        LogEngineHost.NormMode = Geo.NormMode;
        LogEngineHost.LogMode = (m, sub) => DigiProtocol.LogMode(m, sub);
        LogEngineHost.NewIndex = () => new DigiLogIndex();
        // An unresolved call yields an empty entity key rather than null, so the engine always
        // gets a string.
        LogEngineHost.Entity = call =>
        {
            DxccMatch m = DxccAtlas.Lookup(call);
            return m is { Found: true } ? m.Entity.EntityKey : "";
        };
    }
}
