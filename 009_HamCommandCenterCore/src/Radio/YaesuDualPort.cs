using System;
using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// FT-710, FT-891, FT-991x and FTDX101 have two USB serial ports. The enhanced COM port is the
/// one for CAT; the standard COM port is the one whose RTS/DTR lines key PTT.
///
/// The failure these exist to prevent: CAT left on the Standard port, or PTT sharing the CAT
/// port, while PTT is keyed by RTS/DTR.
/// </summary>
public static class YaesuDualPort
{
    public const int Ft891ModelId = 1036;

    /// <summary>
    /// A model with no id or a non-positive id is never treated as dual-COM, whatever its labels
    /// say.
    /// </summary>
    public static bool IsDualCom(HamlibModel? model)
    {
        if (model == null || model.Id <= 0)
        {
            return false;
        }

        // Any one of the three labels is enough; a null or blank label simply does not match.
        return IsDualComName(model.Model) || IsDualComName(model.DisplayModel) || IsDualComName(model.DisplayName);
    }

    public static (string? Enhanced, string? Standard) Suggest(IReadOnlyList<SerialPortInfo> ports)
    {
        var enhanced = Distinct(ports, SerialPortRole.Enhanced);
        var standard = Distinct(ports, SerialPortRole.Standard);
        // Zero or several candidates of either role make the choice ambiguous, so nothing is
        // suggested.
        if (enhanced.Count != 1 || standard.Count != 1)
        {
            return (null, null);
        }

        // Two role entries naming the same port cannot give a CAT/PTT split, so that case also
        // suggests nothing.
        return SerialPorts.SameName(enhanced[0], standard[0]) ? (null, null) : (enhanced[0], standard[0]);
    }

    /// <summary>
    /// Put CAT on the Enhanced port when a model was just selected, the CAT port is empty or it
    /// sits on the Standard port. Put PTT on the Standard port when a model was just selected,
    /// the PTT port is empty or it is the same as the CAT port.
    /// </summary>
    public static Plan Assign(string? catPort, string? pttPort, IReadOnlyList<SerialPortInfo> ports, bool modelJustSelected)
    {
        var (enhanced, standard) = Suggest(ports);
        // Without a clear Enhanced/Standard pair the current ports are returned untouched and
        // reported as unchanged.
        if (enhanced == null || standard == null)
        {
            return new Plan(catPort, pttPort, false);
        }

        var nextCat = catPort;
        // A CAT port that is not in the list has role Unknown and is left alone unless it is empty
        // or a model was just selected.
        var catRole = RoleOf(ports, catPort);
        if (modelJustSelected || string.IsNullOrWhiteSpace(catPort) || catRole == SerialPortRole.Standard)
        {
            nextCat = enhanced;
        }

        var nextPtt = pttPort;
        // Compared against the new CAT port, so a PTT port that only now collides with CAT is also
        // moved.
        if (modelJustSelected || string.IsNullOrWhiteSpace(pttPort) || SerialPorts.SameName(pttPort, nextCat))
        {
            nextPtt = standard;
        }

        // Changed is by name comparison, so a rename that only differs in case or form counts as
        // unchanged.
        var changed = !SerialPorts.SameName(catPort, nextCat) || !SerialPorts.SameName(pttPort, nextPtt);
        return new Plan(nextCat, nextPtt, changed);
    }

    /// <summary>
    /// Restore the Enhanced CAT / Standard PTT split in <paramref name="settings"/> for a
    /// dual-COM model. Returns true when the settings were changed.
    /// </summary>
    public static bool Repair(RigSettings settings, HamlibModel? model, out IReadOnlyList<SerialPortInfo> ports)
    {
        ports = Array.Empty<SerialPortInfo>();
        if (!IsDualCom(model))
        {
            return false;
        }

        // Ports stay empty for non-dual-COM models; callers get the live list only when it was
        // actually consulted.
        ports = SerialPorts.ListDetailed();
        // False for modelJustSelected: a repair keeps a user's CAT and PTT choices unless they
        // break the split.
        var plan = Assign(settings.PortName, settings.PttPortName, ports, false);
        if (!plan.Changed)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(plan.CatPort))
        {
            settings.PortName = plan.CatPort;
            // The numeric port is kept in step with the name so the two settings never disagree.
            settings.Port = SerialPorts.ExtractComNumber(plan.CatPort);
        }

        // A blank PTT result is stored as null rather than as an empty string.
        settings.PttPortName = string.IsNullOrWhiteSpace(plan.PttPort) ? null : plan.PttPort;
        return true;
    }

    /// <summary>True for a dual-COM model keyed by RTS or DTR when a single Standard port is present.</summary>
    public static bool MustUseStandardPort(HamlibModel? model, RigSettings settings, IReadOnlyList<SerialPortInfo> ports)
    {
        if (!IsDualCom(model))
        {
            return false;
        }

        var ptt = RigctldArgs.NormalizePtt(settings.PttType);
        // Only RTS and DTR keying runs over the Standard port's lines; CAT or other PTT types need
        // no routing.
        var usesRoutedPtt = ptt == "RTS" || ptt == "DTR";
        if (!usesRoutedPtt)
        {
            return false;
        }

        // Standard is non-null only when Suggest found exactly one Enhanced and one distinct
        // Standard port.
        return !string.IsNullOrWhiteSpace(Suggest(ports).Standard);
    }

    private static SerialPortRole RoleOf(IReadOnlyList<SerialPortInfo> ports, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return SerialPortRole.Unknown;
        }

        foreach (var port in ports)
        {
            if (SerialPorts.SameName(port.Name, name))
            {
                return port.Role;
            }
        }

        return SerialPortRole.Unknown;
    }

    private static List<string> Distinct(IReadOnlyList<SerialPortInfo> ports, SerialPortRole role)
    {
        var names = new List<string>();
        foreach (var port in ports)
        {
            // Blank names are skipped and repeats of the same port, by SameName, are counted once.
            if (port.Role == role && !string.IsNullOrWhiteSpace(port.Name)
                && !names.Any(name => SerialPorts.SameName(name, port.Name)))
            {
                names.Add(port.Name);
            }
        }

        return names;
    }

    /// <summary>
    /// Matches the model labels of the dual-COM family, ignoring spaces, dashes and case.
    /// </summary>
    internal static bool IsDualComName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Spaces and dashes are dropped first, so "FT-991 A" and "ft991a" both compact to
        // "FT991A".
        var compact = new string(name.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        return HasToken(compact, "FT710") || HasToken(compact, "FT891")
               || HasToken(compact, "FT991") || HasToken(compact, "FTDX101") || HasToken(compact, "FTDX10");
    }

    private static bool HasToken(string compact, string token)
    {
        // Every occurrence is tried, so a later match can succeed after an earlier one is followed
        // by a digit.
        for (var i = 0; (i = compact.IndexOf(token, i, StringComparison.Ordinal)) >= 0; i += token.Length)
        {
            var end = i + token.Length;
            // A digit after the token rejects it: "FTDX1010" does not match "FTDX10", while
            // "FT991A" matches "FT991".
            if (end >= compact.Length || !char.IsDigit(compact[end]))
            {
                return true;
            }
        }

        return false;
    }

    public readonly record struct Plan(string? CatPort, string? PttPort, bool Changed);
}
