/*
 * Reads a radio backend's control capabilities by running `rigctl -m <id> --dump-caps` and parsing
 * the text, or builds fixed capability tables for a few models. Read finds the Hamlib install
 * through HamlibLocator, runs rigctl and passes the output to Parse. Parse uses Field to pull
 * labelled lines, Tokens to collect names and numeric ranges, and separate helpers for AGC, dB
 * steps and TX bands. Results are shared through a process-wide cache. KnownFallback and Sdr
 * return hand-built HamlibCapabilities in the same shape, so callers can treat parsed and fixed
 * tables the same way.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Exact capabilities of the selected Hamlib backend from `rigctl --dump-caps`.
/// </summary>
public static class HamlibCapabilityProbe
{
	/// <summary>
	/// Keyed by "rigctl path|model id" and compared without regard to case, so two installs probing
	/// the same model keep separate entries. Only non-null results are stored, so a failed probe is
	/// retried on the next Read.
	/// </summary>
	static readonly ConcurrentDictionary<string, HamlibCapabilities?> Cache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Returns null for a model id of zero or below, when no install is found, or when its rigctl
	/// file is missing; otherwise it returns the cached entry or runs rigctl once and parses the
	/// output.
	/// </summary>
	public static HamlibCapabilities? Read(int modelId)
	{
		if (modelId <= 0) return null;
		var install = HamlibLocator.Find();
		if (install is null || !File.Exists(install.RigctlPath)) return null;
		var key = install.RigctlPath + "|" + modelId;
		if (Cache.TryGetValue(key, out var known)) return known;
		HamlibCapabilities? caps;
		try
		{
			// The 12_000 argument is the limit handed to HamlibLocator.Run; any exception from the
			// run or from Parse becomes a null result.
			var result = HamlibLocator.Run(install.RigctlPath, ["-m", modelId.ToString(CultureInfo.InvariantCulture), "--dump-caps"], 12_000);
			// The install's Version string becomes the Source label of the parsed capabilities, in
			// place of Parse's "dump_caps" default.
			caps = Parse(result, install.Version);
		}
		catch { caps = null; }
		// Two threads that miss the cache at the same moment both run rigctl; TryAdd keeps the
		// first stored result, but each caller still returns the object it parsed itself.
		if (caps is not null) Cache.TryAdd(key, caps);
		return caps;
	}

	/// <summary>
	/// Model id 3023 matches directly; otherwise the name must contain IC746 after removing spaces
	/// and hyphens, and must not contain PRO or IC7400. For example, "IC-746 Pro" becomes
	/// "IC746PRO" and is rejected.
	/// </summary>
	public static bool IsIc746(int modelId, string? rigName)
	{
		if (modelId == 3023) return true;
		var name = (rigName ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
		return name.Contains("IC746", StringComparison.Ordinal)
			&& !name.Contains("PRO", StringComparison.Ordinal)
			&& !name.Contains("IC7400", StringComparison.Ordinal);
	}

	/// <summary>Known capability tables used when a backend cannot print dump-caps offline.</summary>
	public static HamlibCapabilities? KnownFallback(int modelId, string? rigName)
	{
		// Checks are made in order: the IC-910 table (id 3044, or a name with IC910 but not
		// IC9100), then the IC-746 table, then the FT-710 table for id 1049 or a name containing
		// FT710. Any other model gets null.
		var name = (rigName ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
		if (modelId == 3044 || (name.Contains("IC910", StringComparison.Ordinal) && !name.Contains("IC9100", StringComparison.Ordinal)))
			return Ic910();
		// The name is already normalized here; IsIc746 normalizes it again, which leaves it
		// unchanged.
		if (IsIc746(modelId, name)) return Ic746();
		if (modelId != 1049 && !name.Contains("FT710", StringComparison.Ordinal)) return null;

		var getLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"PREAMP", "ATT", "VOXDELAY", "AF", "RF", "SQL", "IF", "NR", "CWPITCH", "RFPOWER", "MICGAIN", "KEYSPD",
			"NOTCHF", "COMP", "AGC", "BKINDL", "VOXGAIN", "MONITOR_GAIN", "NB"
		};
		// Built as a copy of getLevels plus five meter names, so it is a strict superset of
		// getLevels.
		var setLevels = new HashSet<string>(getLevels, StringComparer.OrdinalIgnoreCase)
		{
			"STRENGTH",
			"SWR",
			"ALC",
			"RFPOWER_METER",
			"RFPOWER_METER_WATTS"
		};
		var funcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"NB", "COMP", "VOX", "TONE", "TSQL", "FBKIN", "ANF", "NR", "APF", "MON", "MN", "LOCK", "RIT", "TUNER", "XIT"
		};
		// Each entry is (min, max, step), the same order Tokens uses when it builds ranges from
		// dump-caps.
		var ranges = new Dictionary<string, HamlibLevelRange>(StringComparer.OrdinalIgnoreCase)
		{
			["PREAMP"] = new(0, 20, 10), ["ATT"] = new(0, 18, 6), ["VOXDELAY"] = new(3, 300, 1),
			["AF"] = new(0, 1, 0.003922), ["RF"] = new(0, 1, 0.003922), ["SQL"] = new(0, 1, 0.003922),
			["IF"] = new(-1200, 1200, 20), ["NR"] = new(1, 15, 1), ["CWPITCH"] = new(300, 1050, 10),
			["RFPOWER"] = new(0.05, 1.0, 0.01), ["MICGAIN"] = new(0, 1, 0.003922),
			["KEYSPD"] = new(4, 60, 1), ["NOTCHF"] = new(1, 3200, 10), ["COMP"] = new(0, 1, 0.003922),
			["BKINDL"] = new(30, 3000, 10), ["VOXGAIN"] = new(0, 1, 0.003922), ["MONITOR_GAIN"] = new(0, 1, 0.003922),
			["NB"] = new(0, 1, 0.1), ["STRENGTH"] = new(-54, 60, 1),
			["SWR"] = new(0, 5, 0.003922), ["ALC"] = new(0, 1, 0.003922),
			["RFPOWER_METER"] = new(0, 1, 0.003922), ["RFPOWER_METER_WATTS"] = new(0, 100, 1)
		};
		// The five positional flags follow Parse's order: tuner, SWR, ALC, watts meter, relative
		// power meter, and then the source label.
		return new HamlibCapabilities(true, true, true, true, true, "known:FT-710")
		{
			GetLevels = setLevels,
			SetLevels = getLevels,
			GetFuncs = funcs,
			SetFuncs = funcs,
			LevelRanges = ranges,
			AgcLevels = [new(0, "OFF"), new(2, "FAST"), new(5, "MEDIUM"), new(3, "SLOW"), new(6, "AUTO")],
			PreampDb = [10, 20],
			AttDb = [6, 12, 18],
			TxRanges = [new(1_800_000, 54_000_000)]
		};
	}

	/// <summary>
	/// All five capability flags are false, and there are no function sets or AGC list. The
	/// readable levels are the settable ones plus STRENGTH. Level ranges with a step of 0 carry no
	/// step size.
	/// </summary>
	static HamlibCapabilities Ic910()
	{
		var levels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AF", "RF", "SQL", "RFPOWER", "PREAMP", "ATT" };
		var getLevels = new HashSet<string>(levels, StringComparer.OrdinalIgnoreCase) { "STRENGTH" };
		var ranges = new Dictionary<string, HamlibLevelRange>(StringComparer.OrdinalIgnoreCase)
		{
			["AF"] = new(0, 1, 0), ["RF"] = new(0, 1, 0), ["SQL"] = new(0, 1, 0),
			["RFPOWER"] = new(0, 1, 0), ["PREAMP"] = new(0, 20, 20), ["ATT"] = new(0, 20, 20)
		};
		return new HamlibCapabilities(false, false, false, false, false, "known:IC-910")
		{
			GetLevels = getLevels,
			SetLevels = levels,
			LevelRanges = ranges,
			PreampDb = [20],
			AttDb = [20],
			TxRanges = [new(144_000_000, 146_000_000), new(430_000_000, 440_000_000), new(1_240_000_000, 1_300_000_000)]
		};
	}

	/// <summary>
	/// Table with no transmit ranges. Its only settable levels are AF, RF, SQL and CWPITCH, and
	/// STRENGTH is readable as well.
	/// </summary>
	public static HamlibCapabilities Sdr()
	{
		var levels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AF", "RF", "SQL", "CWPITCH" };
		var getLevels = new HashSet<string>(levels, StringComparer.OrdinalIgnoreCase) { "STRENGTH" };
		var ranges = new Dictionary<string, HamlibLevelRange>(StringComparer.OrdinalIgnoreCase)
		{
			["AF"] = new(0, 1, 0), ["RF"] = new(0, 1, 0), ["SQL"] = new(0, 1, 0), ["CWPITCH"] = new(300, 1200, 10)
		};
		return new HamlibCapabilities(false, false, false, false, false, "known:RTL-SDR")
		{
			GetLevels = getLevels, SetLevels = levels, LevelRanges = ranges, TxRanges = []
		};
	}

	/// <summary>
	/// Same layout as Ic910, with a 10 dB preamp and two TX ranges: 1.8–54 MHz and 144–148 MHz.
	/// </summary>
	static HamlibCapabilities Ic746()
	{
		var levels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AF", "RF", "SQL", "RFPOWER", "PREAMP", "ATT" };
		var getLevels = new HashSet<string>(levels, StringComparer.OrdinalIgnoreCase) { "STRENGTH" };
		var ranges = new Dictionary<string, HamlibLevelRange>(StringComparer.OrdinalIgnoreCase)
		{
			["AF"] = new(0, 1, 0), ["RF"] = new(0, 1, 0), ["SQL"] = new(0, 1, 0),
			["RFPOWER"] = new(0, 1, 0), ["PREAMP"] = new(0, 10, 10), ["ATT"] = new(0, 20, 20)
		};
		return new HamlibCapabilities(false, false, false, false, false, "known:IC-746")
		{
			GetLevels = getLevels,
			SetLevels = levels,
			LevelRanges = ranges,
			PreampDb = [10],
			AttDb = [20],
			TxRanges = [new(1_800_000, 54_000_000), new(144_000_000, 148_000_000)]
		};
	}

	/// <summary>
	/// Returns null for blank input, or when the get-functions, set-functions and get-level fields
	/// are all missing or empty. A dump that lists only set levels is therefore rejected.
	/// </summary>
	public static HamlibCapabilities? Parse(string dump, string source = "dump_caps")
	{
		if (string.IsNullOrWhiteSpace(dump)) return null;
		// Each pair of labels is tried in order. The plural form is needed because "Get level"
		// does not match "Get levels:", since the regex requires a colon right after the label.
		var getFuncs = Field(dump, "Get functions", "Get funcs");
		var setFuncs = Field(dump, "Set functions", "Set funcs");
		var getLevels = Field(dump, "Get level", "Get levels");
		var setLevels = Field(dump, "Set level", "Set levels");
		if (getFuncs.Length == 0 && setFuncs.Length == 0 && getLevels.Length == 0) return null;
		// One dictionary is shared by both level passes. Get levels are parsed first, so their
		// range wins when a set level lists the same name with a different range.
		var levelRanges = new Dictionary<string, HamlibLevelRange>(StringComparer.OrdinalIgnoreCase);
		var readLevels = Tokens(getLevels, levelRanges);
		var writeLevels = Tokens(setLevels, levelRanges);
		var readFuncs = Tokens(getFuncs, null);
		var writeFuncs = Tokens(setFuncs, null);
		var agc = ParseAgc(Field(dump, "AGC levels"));
		var preamp = ParseDb(Field(dump, "Preamp"));
		var att = ParseDb(Field(dump, "Attenuator"));
		var ranges = ParseTxRanges(dump);
		// The tuner flag is set when TUNER appears in either function set. The meter flags come
		// from the readable levels only.
		return new HamlibCapabilities(
			writeFuncs.Contains("TUNER") || readFuncs.Contains("TUNER"),
			readLevels.Contains("SWR"),
			readLevels.Contains("ALC"),
			readLevels.Contains("RFPOWER_METER_WATTS"),
			readLevels.Contains("RFPOWER_METER"),
			source)
		{
			GetLevels = readLevels,
			SetLevels = writeLevels,
			GetFuncs = readFuncs,
			SetFuncs = writeFuncs,
			LevelRanges = levelRanges,
			AgcLevels = agc,
			PreampDb = preamp,
			AttDb = att,
			TxRanges = ranges
		};
	}

	/// <summary>
	/// Collects every "N Hz - M Hz" row found under each "TX ranges #n" heading. For example, a row
	/// "1800000 Hz - 54000000 Hz" gives (1800000, 54000000). Rows whose stop is below their start,
	/// or that fail to parse as long, are dropped.
	/// </summary>
	static List<HamlibFrequencyRange> ParseTxRanges(string dump)
	{
		var ranges = new List<HamlibFrequencyRange>();
		var normalized = dump.Replace("\r\n", "\n");
		// Each block runs from the TX heading's colon up to the next RX or TX ranges heading, or
		// to the end of the text. This keeps RX rows out even when the two kinds of heading
		// alternate.
		foreach (Match block in Regex.Matches(normalized, @"(?ms)^\s*TX ranges #\d+[^:]*:\s*(.*?)(?=^\s*(?:RX|TX) ranges #|\z)"))
		{
			// A row must hold only the two Hz values on its line; a line with anything else, such
			// as a mode list, is ignored.
			foreach (Match row in Regex.Matches(block.Groups[1].Value, @"(?m)^\s*(\d+)\s*Hz\s*-\s*(\d+)\s*Hz\s*$", RegexOptions.IgnoreCase))
			{
				if (long.TryParse(row.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var start)
					&& long.TryParse(row.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stop)
					&& stop >= start)
					ranges.Add(new HamlibFrequencyRange(start, stop));
			}
		}
		return ranges;
	}

	/// <summary>
	/// Returns the text after the first "label:" line, joined with the following lines until a
	/// blank line or a line containing a colon. For example, "Get level: AF(0..1/0)" followed by "
	/// RF(0..1/0)" gives "AF(0..1/0) RF(0..1/0)". Returns "" when no label matches.
	/// </summary>
	static string Field(string dump, params string[] labels)
	{
		var lines = dump.Replace("\r\n", "\n").Split('\n');
		foreach (var label in labels)
		{
			var rx = new Regex("^\\s*" + Regex.Escape(label) + "\\s*:\\s*(.*)$", RegexOptions.IgnoreCase);
			for (var i = 0; i < lines.Length; i++)
			{
				var match = rx.Match(lines[i]);
				if (!match.Success) continue;
				var builder = new StringBuilder(match.Groups[1].Value.Trim());
				for (var j = i + 1; j < lines.Length; j++)
				{
					var next = lines[j];
					// A colon marks the next labelled field, so a continuation line that itself
					// contains a colon also ends the value.
					if (next.Trim().Length == 0 || next.Contains(':')) break;
					builder.Append(' ').Append(next.Trim());
				}
				return builder.ToString();
			}
		}
		return "";
	}

	/// <summary>
	/// Captures a name that starts with a letter, plus optional text in the parentheses directly
	/// after it. For example, "AF(0.00..1.00/0.01)" gives "AF" and "0.00..1.00/0.01".
	/// </summary>
	static readonly Regex TokenRx = new(@"([A-Za-z][A-Za-z0-9_]*)(?:\(([^)]*)\))?", RegexOptions.Compiled);

	/// <summary>
	/// Returns the upper-cased names in a field. When ranges is non-null, it also records a numeric
	/// range for each name that does not already have one. An empty field, or a field that is just
	/// "None", gives an empty set.
	/// </summary>
	static HashSet<string> Tokens(string field, Dictionary<string, HamlibLevelRange>? ranges)
	{
		var output = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (field.Length == 0 || field.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)) return output;
		foreach (Match match in TokenRx.Matches(field))
		{
			var token = match.Groups[1].Value.ToUpperInvariant();
			if (token == "NONE") continue;
			output.Add(token);
			// Ranges are parsed only for level fields (non-null dictionary), only when parentheses
			// are present, and only once per name.
			if (ranges is null || !match.Groups[2].Success || ranges.ContainsKey(token)) continue;
			// Hamlib prints control ranges as "0.00..1.00/0.01"; values without ".."
			// such as "0.0/15.0/20.0" are not taken as control ranges.
			var raw = match.Groups[2].Value;
			var rangeSeparator = raw.IndexOf("..", StringComparison.Ordinal);
			var stepSeparator = raw.LastIndexOf('/');
			// Trace for "0.00..1.00/0.01": ".." is at index 4 and the last "/" at index 10, so min
			// = "0.00", max = "1.00" and step = "0.01".
			if (rangeSeparator <= 0 || stepSeparator <= rangeSeparator) continue;
			if (!double.TryParse(raw[..rangeSeparator], NumberStyles.Float, CultureInfo.InvariantCulture, out var min)) continue;
			if (!double.TryParse(
				raw[(rangeSeparator + 2)..stepSeparator],
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out var max))
				continue;
			// If the step text does not parse, step is left at 0.
			_ = double.TryParse(raw[(stepSeparator + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var step);
			// A range is kept only when max is above min, so an inverted or zero-width range is
			// discarded.
			if (max > min) ranges[token] = new HamlibLevelRange(min, max, step);
		}
		return output;
	}

	/// <summary>
	/// Keeps the order of the dump. For example, "0=OFF 2=FAST 3=SLOW" gives (0,OFF), (2,FAST),
	/// (3,SLOW), with names upper-cased.
	/// </summary>
	static List<HamlibAgcLevel> ParseAgc(string field)
	{
		var result = new List<HamlibAgcLevel>();
		foreach (Match match in Regex.Matches(field, @"(\d+)=([A-Za-z_]+)"))
			if (int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
				result.Add(new HamlibAgcLevel(value, match.Groups[2].Value.ToUpperInvariant()));
		return result;
	}

	/// <summary>
	/// For example, "10dB 20dB" gives [10, 20]. A 0 dB entry is skipped, so "None" or "0dB" alone
	/// gives an empty list.
	/// </summary>
	static List<int> ParseDb(string field)
	{
		var result = new List<int>();
		foreach (Match match in Regex.Matches(field, @"(\d+)\s*dB", RegexOptions.IgnoreCase))
			if (int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0)
				result.Add(value);
		return result;
	}
}
