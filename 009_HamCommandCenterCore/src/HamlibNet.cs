using System.Globalization;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core;

/// <summary>
/// Hamlib NET rigctl command + parse helpers.
/// </summary>
public static class HamlibNet
{
    public const string RigName = "Hamlib NET rigctl";
    public const int NetRigCtlModelId = 2;

    // Split verbs.
    public const string SplitVfoSet = "\\set_split_vfo";
    public const string SplitVfoGet = "\\get_split_vfo";
    public const string SplitFreqSet = "\\set_split_freq";
    public const string SplitFreqGet = "\\get_split_freq";
    public const string SplitModeSet = "\\set_split_mode";

    // Power state verbs.
    public const string PowerStatSet = "\\set_powerstat";
    public const string PowerStatGet = "\\get_powerstat";

    // \set_mode takes passband as an integer number of Hz.
    public const string ModeSet = "\\set_mode";

    /// <summary>
    /// The leading "+" selects rigctl extended response, so replies come back as labelled "Name:
    /// value" lines that the TryParse helpers look for.
    /// </summary>
    public static string GetFreq => "+f";
    public static string GetFreqB => "+i";
    public static string GetMode => "+m";
    public static string GetPtt => "+t";
    public static string GetVfo => "+v";
    public static string GetSplit => "+\\get_split_vfo";
    public static string GetSplitFreq => "+\\get_split_freq";

    public static string SetSplitFreq(long hz) =>
        "+\\set_split_freq " + hz.ToString(CultureInfo.InvariantCulture);

    // Passband 0 lets the radio keep whatever width it already has.
    public static string SetSplitMode(string mode) => "+\\set_split_mode " + MapMode(mode) + " 0";

    public static string SetFreq(long hz) => "+F " + hz.ToString(CultureInfo.InvariantCulture);

    public static string SetFreqB(long hz) => "+I " + hz.ToString(CultureInfo.InvariantCulture);

    /// <summary>Hamlib rigctl V: VFOA, VFOB, or SWAP (normalized by caller).</summary>
    public static string SetVfo(string vfo)
    {
        // A null VFO falls back to VFOA; any other text is only upper-cased and is sent without
        // being checked.
        var t = (vfo ?? "VFOA").Trim().ToUpperInvariant();
        return "+V " + t;
    }

    /// <summary>on=true: split with VFOB as Tx. on=false: split off on VFOA.</summary>
    /// <remarks>false passes "0 VFOA" — the vfo token is sent in both cases.</remarks>
    public static string SetSplit(bool on) =>
        "+\\set_split_vfo " + (on ? "1 VFOB" : "0 VFOA");

    public static string SwapVfo => "+V SWAP";

    /// <summary>Copy VFOA to VFOB (Hamlib V EQUAL).</summary>
    public static string CopyAtoB => "+V EQUAL";

    public static string SetMode(string mode) => SetMode(mode, 0);

    /// <summary>
    /// Set mode with an explicit passband. Passband 0 tells the backend
    /// "unchanged" (Hamlib convention); negative values are clamped to 0.
    /// </summary>
    public static string SetMode(string mode, int passbandHz) =>
        "+M " + MapMode(mode) + " " + Math.Max(0, passbandHz).ToString(CultureInfo.InvariantCulture);

    public static string SetPtt(bool on) => "+T " + (on ? "1" : "0");

    // Tuner control: \set_tuner 1, poll \get_tuner, \start_tune, \set_tuner 0.
    public static string GetTuner => "+u TUNER";
    public static string SetTuner(bool on) => "+U TUNER " + (on ? "1" : "0");
    public static string StartTune => "+G TUNE";
    public static string GetLevel(string name) => "+l " + name.Trim();
    /// <summary>
    /// Values are formatted with invariant culture and at most three decimals, e.g. 0.12345 goes
    /// out as "0.123", so locale commas never reach the rig.
    /// </summary>
    public static string SetLevel(string name, double value) =>
        "+L " + name.Trim().ToUpperInvariant() + " " + value.ToString("0.###", CultureInfo.InvariantCulture);
    public static string GetFunc(string name) => "+u " + name.Trim().ToUpperInvariant();
    public static string SetFunc(string name, bool on) =>
        "+U " + name.Trim().ToUpperInvariant() + " " + (on ? "1" : "0");

    // Antenna selection.
    public static string SetAnt(string ant) => "+Y " + ant.Trim();
    public static string GetAnt => "+y";

    public static string SetPower(bool on)
    {
        // The bool maps onto the On and Off members only, and the third PowerStat value is
        // reachable only through SetPowerStat.
        return SetPowerStat(on ? PowerStat.On : PowerStat.Off);
    }

    /// <summary>
    /// Soft power via `\set_powerstat`.
    /// </summary>
    public static string SetPowerStat(PowerStat stat) =>
        "+\\set_powerstat " + ((int)stat).ToString(CultureInfo.InvariantCulture);

    public const string GetPower = "+\\get_powerstat";

    /// <summary>Set mode together with that mode's narrow passband (<see cref="NarrowPassbandHz"/>).</summary>
    public static string SetNarrowFilter(string mode)
    {
        var m = MapMode(mode);
        // The passband comes from the mapped token, so "USB-D" sends PKTUSB with 500 Hz; modes
        // without a narrow width send 0 and keep the current width.
        return "+\\set_mode " + m + " " + NarrowPassbandHz(m).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pick a passband Hz for a given mode for narrow-CW/narrow-phone scanning.
    /// Returns 0 for modes that have no meaningful "narrow" setting.
    /// </summary>
    public static int NarrowPassbandHz(string mode)
    {
        var m = MapMode(mode);
        return m switch
        {
            "CW" or "CWR" or "CW-R" => 500,
            "USB" or "LSB" => 1800,
            "PSK" or "RTTY" or "RTTYR" or "PKTUSB" or "PKTLSB" => 500,
            _ => 0,
        };
    }

    /// CAT mode token safe for \\set_mode on Hamlib NET rigctl (often rejected for USB-D).
    public static string MapMode(string catMode)
    {
        // Null becomes an empty string and passes through as an empty token; unknown modes go out
        // upper-cased but otherwise unchanged.
        var m = (catMode ?? "").Trim().ToUpperInvariant();
        return m switch
        {
            "USB-D" or "DIGU" => "PKTUSB",
            "LSB-D" or "DIGL" => "PKTLSB",
            "FM-W" or "FMW" or "WIDEFM" => "WFM",
            // Digital-mode labels are sent as the generic packet-digital mode "PKTUSB";
            // all other modes pass through unchanged.
            "FST4W" or "JT65" or "FST4" or "WSPR" or "DIGI" or "DATA" or
                "FT8" or "JS8" or "FT4" or "JT4" or "JT9" or "T10" or
                "Q65" or "PKT" or "MSK144" or "WSPR-2" or "JT9+JT65" or
                "DIGITAL" => "PKTUSB",
            _ => m,
        };
    }

    /// <summary>
    /// True only for a success code of exactly 0: "RPRT 0" alone or followed by a non-digit, so
    /// "RPRT 01" is not taken as success.
    /// </summary>
    public static bool IsRprtOk(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.Equals("RPRT 0", StringComparison.Ordinal))
                return true;
            if (t.StartsWith("RPRT 0", StringComparison.Ordinal)) // "RPRT 0" followed by other text
            {
                // Index 6 is the first character after "RPRT 0"; the length test keeps the index
                // in range.
                if (t.Length == 6 || !char.IsDigit(t[6]))
                    return true;
            }
        }

        return false;
    }

    /// <summary>Parse Hamlib rigctl Frequency: reply (VFO A).</summary>
    public static bool TryParseFrequency(IEnumerable<string> lines, out ulong hz)
    {
        hz = 0;
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (!t.StartsWith("Frequency:", StringComparison.OrdinalIgnoreCase))
                continue;
            var rest = t["Frequency:".Length..].Trim();
            var num = Regex.Match(rest, @"^\d+");
            // Only the leading digits are read, so "14074000 Hz" gives 14074000, and a zero
            // frequency is reported as failure.
            if (num.Success && ulong.TryParse(num.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out hz))
                return hz != 0;
        }

        return false;
    }

    public static bool TryParseMode(IEnumerable<string> lines, out string mode) =>
        TryParseMode(lines, out mode, out _);

    /// <summary>Parse Hamlib Mode + Passband lines (passband 0 if the reply
    /// omits the Passband: line).</summary>
    public static bool TryParseMode(IEnumerable<string> lines, out string mode, out int passbandHz)
    {
        mode = "";
        passbandHz = 0;
        var haveMode = false;
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.StartsWith("Mode:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first word after "Mode:" is kept; a later Mode line overwrites an
                // earlier one.
                mode = t["Mode:".Length..].Trim();
                var sp = mode.IndexOf(' ');
                if (sp > 0)
                    mode = mode[..sp];
                haveMode = mode.Length > 0;
            }
            else if (t.StartsWith("Passband:", StringComparison.OrdinalIgnoreCase))
            {
                var rest = t["Passband:".Length..].Trim();
                var num = Regex.Match(rest, @"^\d+");
                if (num.Success)
                    int.TryParse(num.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out passbandHz);
            }
        }

        return haveMode;
    }

    /// <summary>
    /// Parse a Hamlib boolean reading (0/1, OFF/ON, false/true) from a GET response,
    /// taking the text after the last colon when present. Returns false when no value
    /// token is present (no parseable reply).
    /// </summary>
    public static bool TryParseFunc(IEnumerable<string> lines, out bool on)
    {
        on = false;
        var haveValue = false;
        foreach (var line in lines)
        {
            var t = line.Trim();
            // RPRT status lines and blanks are skipped so only value lines decide; when several
            // value lines appear, the last one wins.
            if (t.Length == 0 || t.StartsWith("RPRT", StringComparison.Ordinal))
                continue;
            var valText = t;
            var colon = t.LastIndexOf(':');
            if (colon >= 0)
                valText = t[(colon + 1)..].Trim();
            if (valText.Equals("1", StringComparison.Ordinal) ||
                valText.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
                valText.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            {
                on = true;
                haveValue = true;
            }
            else if (valText.Equals("0", StringComparison.Ordinal) ||
                     valText.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
                     valText.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            {
                on = false;
                haveValue = true;
            }
        }

        return haveValue;
    }

    /// <summary>Parse a numeric reading (float) out of a GET response,
    /// same envelope handling as <see cref="TryParseFunc"/>.</summary>
    public static bool TryParseLevel(IEnumerable<string> lines, out double value)
    {
        value = 0;
        var haveValue = false;
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.Length == 0 || t.StartsWith("RPRT", StringComparison.Ordinal))
                continue;
            var valText = t;
            var colon = t.LastIndexOf(':');
            if (colon >= 0)
                valText = t[(colon + 1)..].Trim();
            // Invariant culture means a comma decimal such as "0,5" fails to parse and is ignored.
            if (double.TryParse(valText, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                value = v;
                haveValue = true;
            }
        }

        return haveValue;
    }

    /// <summary>
    /// Parse Hamlib rigctl VFO reply (standard mode). Returns A or B.
    /// </summary>
    public static bool TryParseVfo(IEnumerable<string> lines, out string vfo)
    {
        vfo = "A";
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (!t.StartsWith("VFO:", StringComparison.OrdinalIgnoreCase))
                continue;
            var v = t["VFO:".Length..].Trim().ToUpperInvariant();
            // Any value containing B, such as "VFOB" or "Sub B", is read as B; everything else
            // becomes A.
            vfo = v.Contains('B') ? "B" : "A";
            return true;
        }

        return false;
    }

    /// <summary>Parse split TX freq on current VFO. Returns false if split off or unknown.</summary>
    public static bool TryParseTxFrequency(IEnumerable<string> lines, out ulong hz)
    {
        hz = 0;
        foreach (var raw in lines)
        {
            var t = raw.Trim();
            if (t.StartsWith("TX Frequency:", StringComparison.OrdinalIgnoreCase))
                t = t[3..]; // "TX Frequency:" -> "Frequency:"
            if (!t.StartsWith("Frequency:", StringComparison.OrdinalIgnoreCase))
                continue;
            var rest = t["Frequency:".Length..].Trim();
            var num = Regex.Match(rest, @"^\d+");
            if (num.Success && ulong.TryParse(num.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out hz))
                return hz != 0;
        }

        return false;
    }

    /// <summary>Parse Hamlib "Split:" reply. Unparseable → false.</summary>
    public static bool TryParseSplit(IEnumerable<string> lines, out bool on)
    {
        on = false;
        foreach (var raw in lines)
        {
            var t = raw.Trim();
            if (!t.StartsWith("Split:", StringComparison.OrdinalIgnoreCase))
                continue;
            var v = t["Split:".Length..].Trim();
            // This compare is case-sensitive, so "on" or "true" read as split off while still
            // returning true.
            on = v == "1" || v == "ON" || v == "TRUE";
            return true;
        }

        return false;
    }

    /// <summary>Parse Hamlib "Power Status:" reply (\get_powerstat) → PowerStat.</summary>
    public static bool TryParsePowerStat(IEnumerable<string> lines, out PowerStat stat)
    {
        stat = PowerStat.Off;
        foreach (var raw in lines)
        {
            var t = raw.Trim();
            if (!t.StartsWith("Power Status:", StringComparison.OrdinalIgnoreCase))
                continue;
            var rest = t["Power Status:".Length..].Trim();
            var num = Regex.Match(rest, @"^\d+");
            // The first Power Status line decides; a missing number fails at once instead of
            // moving on to later lines.
            if (!num.Success || !int.TryParse(num.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return false;
            // out-of-range values are not guessed at.
            if (v < 0 || v > 2)
                return false;
            // The cast relies on PowerStat members holding the values 0 to 2, which the range
            // check above enforces.
            stat = (PowerStat)v;
            return true;
        }

        return false;
    }

    public static bool TryParsePtt(IEnumerable<string> lines, out bool on)
    {
        on = false;
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (!t.StartsWith("PTT:", StringComparison.OrdinalIgnoreCase))
                continue;
            var rest = t["PTT:".Length..].Trim();
            if (rest.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
                rest.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            {
                on = true;
                return true;
            }

            if (rest.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
                rest.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            {
                on = false;
                return true;
            }

            // Any nonzero integer counts as keyed, e.g. "PTT: 2" gives on = true.
            var num = Regex.Match(rest, @"^\d+");
            if (num.Success && int.TryParse(num.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
            {
                on = v != 0;
                return true;
            }
        }

        return false;
    }
}
