/*
 * Starts the cockpit by applying pending module packages and the setup choice, then reading the
 * disabled set into the ATR, log, rotor, SCU and Icom switches. Folder modules and built-in
 * modules are loaded together. Finally every loaded, turned-off or built-in module, and the id of
 * each problem, gets a row in the module list.
 */
using HamCommandCenter.Core.Modules;
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

public sealed partial class CockpitService : IDisposable
{
    public async Task StartAsync(string userRoot, string programRoot, IEnumerable<ILorralorModule> builtIn)
    {
        _userModuleRoot = userRoot;

        var problems = ModulePackages.ApplyPending(userRoot, Admit).ToList();
        foreach (var id in ModulePackages.ApplySetupChoice(programRoot, userRoot))
            _moduleLog.Write($"setup: module {id}");

        // The disabled set is read after, so that the door modules kept on here count.
        KeepDoorModuleOn(userRoot, "scu", _rig.Settings.WantsScu);
        KeepDoorModuleOn(userRoot, "icom", _rig.Settings.WantsIcom);
        var off = ModulePackages.Disabled(userRoot);
        _atrOff = off.Contains(AtrPttOwner);
        // The log switch goes off only when it is disabled and the module is optional, so a
        // required log stays on.
        _logOff = off.Contains("log") && IsModuleOptional("log");
        ApplyLogModule();
        _rotorOff = off.Contains("rotor");

        _rig.Settings.AtrOn = !_atrOff;
        _rig.Settings.RotorOn = !_rotorOff;
        if (_atrOff && _atr != null) ApplyAtrLink();

        var wasUsing = _rig.Settings.UsesScu || _rig.Settings.UsesIcom;
        _rig.Settings.ScuOn = !off.Contains("scu");
        _rig.Settings.IcomOn = !off.Contains("icom");
        // The radio is reapplied only when it went through SCU or Icom before and neither is in
        // use now.
        if (wasUsing && !_rig.Settings.UsesScu && !_rig.Settings.UsesIcom) ApplyRadioFromSettings();

        var loaded = ModuleLoader.Load([userRoot, programRoot],
            m => _moduleLog.Write(m), off);
        problems.AddRange(loaded.Problems);
        PublishModuleScreens(loaded.Modules);
        ModuleProblems = problems;

        var platformModules = builtIn.ToList();
        var modules = platformModules
            .Where(m => !off.Contains(m.Manifest.Id) || m.Manifest.Id == AtrPttOwner)
            .ToList();
        foreach (var m in platformModules.Except(modules))
            _moduleLog.Write($"module {m.Manifest.Id} is off");
        await LoadModulesAsync(loaded.Modules.Select(f => f.Module).Concat(modules), off).ConfigureAwait(false);
        var userFull = Path.GetFullPath(userRoot);

        var rows = new List<ModuleRow>();
        foreach (var f in loaded.Modules)
            rows.Add(Row(f.Module.Manifest, Actual(f.Folder), Modules.Find(f.Id) is not null));
        foreach (var f in loaded.TurnedOff)
            rows.Add(Row(f.Manifest, Actual(f.Folder), false));
        // A built-in or tool plugin gets a row only when no folder module already holds its id.
        foreach (var m in platformModules.Concat(BuiltinToolModule.Plugins()))
            if (!rows.Any(r => r.Id == m.Manifest.Id))
                rows.Add(Row(m.Manifest, "built-in", Modules.Find(m.Manifest.Id) is not null && !off.Contains(m.Manifest.Id)));
        foreach (var problem in problems)
        {
            // The id is the text before the first colon, trimmed and lowercased, so "Rotor: bad
            // manifest" maps to "rotor".
            var id = problem.Split(':')[0].Trim().ToLowerInvariant();
            if (!rows.Any(r => r.Id == id))
                rows.Add(new ModuleRow(id, id, "", "", "program", false, problem));
        }
        // Ordering by the bool puts false first, so non-tool rows come before tools, each group
        // sorted by id.
        _moduleRows = rows.OrderBy(r => r.Kind == "tool").ThenBy(r => r.Id).ToList();
    }
}
