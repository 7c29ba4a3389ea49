/*
 * Builds and searches the list of rig models that the selected rigctl reports with `-l`, and maps
 * saved rig settings onto entries in that list. Load runs rigctl through HamlibLocator, parses
 * each line with ParseModelLine, sorts the results and caches one list per rigctl path under a
 * lock. Match, Resolve and MatchesFilter compare entries by id or by a normalized name, in which
 * spaces, brackets, parentheses and hyphens are removed and letters upper-cased. UsesCivAddress
 * and NeedsSerialPort classify a model by its id, manufacturer and model text.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core.Radio;

/// <summary>Complete machine-readable model list from the selected Hamlib/rigctl.</summary>
public static partial class HamlibCatalog
{
	/// <summary>
	/// CacheGate guards the pair _cache/_cacheKey, which holds the list for a single rigctl path.
	/// Loading a different path replaces it.
	/// </summary>
	static readonly object CacheGate = new();
	static IReadOnlyList<HamlibModel>? _cache;
	static string? _cacheKey;

	/// <summary>
	/// Returns the cached list when it was loaded for the same rigctl path. Otherwise it runs
	/// `rigctl -l` with a 45_000 limit, parses the output and stores the result.
	/// </summary>
	public static IReadOnlyList<HamlibModel> Load(HamlibInstall install)
	{
		var key = install.RigctlPath;
		lock (CacheGate)
		{
			if (_cache is not null && _cacheKey == key) return _cache;
		}
		IReadOnlyList<HamlibModel> loaded;
		// The lock is not held while rigctl runs, so concurrent callers may each run it, and the
		// last one to finish replaces the cache.
		try
		{
			loaded = ParseModelList(HamlibLocator.Run(install.RigctlPath, ["-l"], 45_000));
		}
		catch
		{
			// A failed run returns an empty list and leaves the cache untouched, so the next call
			// tries again.
			return [];
		}
		lock (CacheGate)
		{
			_cacheKey = key;
			_cache = loaded;
			return loaded;
		}
	}

	/// <summary>
	/// Never runs rigctl; it reports only what Load has already stored for this path.
	/// </summary>
	public static bool TryCached(HamlibInstall install, out IReadOnlyList<HamlibModel> models)
	{
		lock (CacheGate)
		{
			if (_cache is not null && _cacheKey == install.RigctlPath)
			{
				models = _cache;
				return true;
			}
		}
		models = [];
		return false;
	}

	/// <summary>
	/// Builds an entry from saved settings when the full list is not available. "Icom IC-7300"
	/// splits at the first space into manufacturer "Icom" and model "IC-7300". A name with no space
	/// becomes the model with an empty manufacturer, and an empty name falls back to the id as
	/// text.
	/// </summary>
	public static HamlibModel? Placeholder(RigSettings settings)
	{
		if (settings.HamlibModelId <= 0) return null;
		var name = (settings.RigTypeName ?? "").Trim();
		var manufacturer = "";
		var model = name;
		var split = name.IndexOf(' ');
		if (split > 0)
		{
			manufacturer = name[..split].Trim();
			model = name[(split + 1)..].Trim();
		}
		if (model.Length == 0) model = settings.HamlibModelId.ToString(CultureInfo.InvariantCulture);
		return new HamlibModel { Id = settings.HamlibModelId, Manufacturer = manufacturer, Model = model };
	}

	/// <summary>
	/// Lines that do not parse are skipped, as are ids of zero or below and id 2. The rest go
	/// through Order.
	/// </summary>
	public static IReadOnlyList<HamlibModel> ParseModelList(string output)
	{
		var items = new List<HamlibModel>();
		foreach (var raw in output.Replace("\r", "").Split('\n'))
		{
			var item = ParseModelLine(raw);
			if (item is not null && item.Id > 0 && item.Id != 2)
				items.Add(item);
		}
		return Order(items);
	}

	/// <summary>
	/// Returns null unless the line fits ModelLineRegex and has a positive id. The text between the
	/// id and the version is split into manufacturer and model.
	/// </summary>
	public static HamlibModel? ParseModelLine(string raw)
	{
		var match = ModelLineRegex().Match(raw);
		if (!match.Success || !int.TryParse(match.Groups[1].Value, out var id) || id <= 0)
			return null;
		var (manufacturer, model) = SplitManufacturerModel(match.Groups[2].Value.Trim());
		return new HamlibModel
		{
			Id = id,
			Manufacturer = manufacturer,
			Model = model,
			BackendVersion = match.Groups[3].Value.Trim(),
			Status = match.Groups[4].Value.Trim()
		};
	}

	const int HamlibManufacturerWidth = 22;

	/// <summary>
	/// Splits the text at the first run of two or more spaces; for example, "Yaesu       FT-710"
	/// gives ("Yaesu", "FT-710"). Without such a gap, text longer than 22 characters is cut at
	/// column 22. Shorter text is treated as the manufacturer, with an empty model.
	/// </summary>
	static (string Manufacturer, string Model) SplitManufacturerModel(string left)
	{
		var pad = ManufacturerPadRegex().Match(left);
		if (pad.Success) return (pad.Groups[1].Value.Trim(), pad.Groups[2].Value.Trim());
		if (left.Length > HamlibManufacturerWidth)
			return (left[..HamlibManufacturerWidth].TrimEnd(), left[HamlibManufacturerWidth..].Trim());
		return (left, "");
	}

	/// <summary>
	/// Ids 1 and 6 sort first. Everything else is ordered by manufacturer, then model (both
	/// ignoring case), then id.
	/// </summary>
	public static IReadOnlyList<HamlibModel> Order(IEnumerable<HamlibModel> models)
		=> [.. models
			.OrderBy(m => m.Id is 1 or 6 ? 0 : 1)
			.ThenBy(m => m.Manufacturer, StringComparer.OrdinalIgnoreCase)
			.ThenBy(m => m.Model, StringComparer.OrdinalIgnoreCase)
			.ThenBy(m => m.Id)];

	/// <summary>
	/// An id of zero or below always gives null. When ids are duplicated, the first match wins.
	/// </summary>
	public static HamlibModel? Find(IEnumerable<HamlibModel> models, int id)
		=> id > 0 ? models.FirstOrDefault(m => m.Id == id) : null;

	/// <summary>
	/// Resolves the configured model, but lets the typed rig name win when
	/// it actually matches a list entry. That upgrades legacy saves (which
	/// only stored the type name) while still honouring a chosen clone that
	/// shares the preset's base name.
	/// </summary>
	public static HamlibModel? Match(IEnumerable<HamlibModel> models, int id, string? name)
	{
		// The models are enumerated once into a list, because Find and MatchByName each walk them,
		// possibly several times.
		var list = models as IList<HamlibModel> ?? [.. models];
		var byId = Find(list, id);
		var byName = MatchByName(list, name);
		// The id wins unless the saved name points to a different model it does not agree with.
		return byId is not null && (byName is null || byName.Id == byId.Id || NameAgrees(byId, name))
			? byId
			: byName;
	}

	/// <summary>
	/// A bracketed id such as "[123]" in the name is tried first. After that, the normalized name
	/// is compared against five forms of each model in priority order, and the first model matching
	/// an earlier form wins over any later form.
	/// </summary>
	static HamlibModel? MatchByName(IEnumerable<HamlibModel> models, string? name)
	{
		if (string.IsNullOrWhiteSpace(name) || name.Equals("NONE", StringComparison.OrdinalIgnoreCase)) return null;
		var bracket = BracketIdRegex().Match(name);
		if (bracket.Success && int.TryParse(bracket.Groups[1].Value, out var bracketId))
		{
			var exact = Find(models, bracketId);
			if (exact is not null) return exact;
		}
		var needle = Normalize(name);
		return models.FirstOrDefault(m => Normalize(m.DisplayName) == needle)
			?? models.FirstOrDefault(m => Normalize(m.Model) == needle)
			?? models.FirstOrDefault(m => Normalize(m.DisplayModel) == needle)
			?? models.FirstOrDefault(m => Normalize($"{m.Manufacturer} {m.Model}") == needle)
			?? models.FirstOrDefault(m => Normalize($"{m.Manufacturer} {m.DisplayModel}") == needle);
	}

	/// <summary>
	/// Blank, "NONE", or a name that normalizes to nothing counts as agreeing. Otherwise the name
	/// must equal one of the model's normalized forms, or contain its normalized Model or
	/// DisplayModel. For example, "FT-710 Radio" becomes "FT710RADIO", which contains "FT710".
	/// </summary>
	static bool NameAgrees(HamlibModel model, string? name)
	{
		if (string.IsNullOrWhiteSpace(name) || name.Equals("NONE", StringComparison.OrdinalIgnoreCase)) return true;
		var needle = Normalize(name);
		if (needle.Length == 0) return true;
		return Normalize(model.DisplayName) == needle
			|| Normalize(model.Model) == needle
			|| Normalize(model.DisplayModel) == needle
			|| Normalize($"{model.Manufacturer} {model.Model}") == needle
			|| Normalize($"{model.Manufacturer} {model.DisplayModel}") == needle
			|| needle.Contains(Normalize(model.Model), StringComparison.Ordinal)
			|| needle.Contains(Normalize(model.DisplayModel), StringComparison.Ordinal);
	}

	public static HamlibModel? Resolve(IEnumerable<HamlibModel> models, RigSettings settings)
		=> Match(models, settings.HamlibModelId, settings.RigTypeName);

	/// <summary>
	/// Name fields are matched by normalized substring. The id is matched against the trimmed raw
	/// filter, so "73" matches any id whose digits contain 73.
	/// </summary>
	public static bool MatchesFilter(HamlibModel model, string filter)
	{
		if (string.IsNullOrWhiteSpace(filter)) return true;
		var needle = Normalize(filter);
		if (needle.Length == 0) return true;
		return Normalize(model.DisplayName).Contains(needle, StringComparison.Ordinal)
			|| Normalize(model.Manufacturer).Contains(needle, StringComparison.Ordinal)
			|| Normalize(model.Model).Contains(needle, StringComparison.Ordinal)
			|| Normalize(model.DisplayModel).Contains(needle, StringComparison.Ordinal)
			|| model.Id.ToString(CultureInfo.InvariantCulture).Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>True for rigs that expect a CI-V address (Icom and Xiegu).</summary>
	public static bool UsesCivAddress(HamlibModel? model)
	{
		// Null or non-positive ids are false. Otherwise the decision rests only on "Icom" or
		// "Xiegu" in the manufacturer, or "CI-V" in the model text, with case ignored.
		if (model is null || model.Id <= 0) return false;
		return model.Manufacturer.Contains("Icom", StringComparison.OrdinalIgnoreCase)
			|| model.Manufacturer.Contains("Xiegu", StringComparison.OrdinalIgnoreCase)
			|| model.Model.Contains("CI-V", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>True when this model needs a configured COM/serial port (Hamlib has port-less types).</summary>
	public static bool NeedsSerialPort(HamlibModel? model)
	{
		// With no model to check, a port is assumed to be needed.
		if (model is null) return true;
		// Hamlib's built-in dummy models need no port.
		if (model.Id is 1 or 6) return false;
		// Any model from manufacturer "Hamlib" whose model text mentions "Dummy" also needs no
		// port, whatever its id.
		if (model.Manufacturer.Equals("Hamlib", StringComparison.OrdinalIgnoreCase)
			&& model.Model.Contains("Dummy", StringComparison.OrdinalIgnoreCase)) return false;
		if (model.Id == 4) return false;
		return true;
	}

	/// <summary>
	/// Removes whitespace, square brackets, parentheses and hyphens, then upper-cases what is left.
	/// For example, "IC-7300 (x)" becomes "IC7300X".
	/// </summary>
	static string Normalize(string value)
		=> new string(value.Where(c => !char.IsWhiteSpace(c) && c != '[' && c != ']' && c != '(' && c != ')' && c != '-').ToArray())
		   .ToUpperInvariant();

	/// <summary>
	/// Groups: 1 is the id, 2 is the manufacturer and model text (matched lazily), 3 is a version
	/// starting with a digit, and 4 is one of the listed status words. A final non-space token must
	/// follow, but it is not captured as a group.
	/// </summary>
	[GeneratedRegex(@"^\s*(\d+)\s+(.*?)\s+(\d[0-9A-Za-z.+-]*)\s+(Alpha|Beta|Stable|New|Untested|Bug|Deprecated)\s+(\S+)\s*$", RegexOptions.IgnoreCase)]
	private static partial Regex ModelLineRegex();

	/// <summary>
	/// The lazy first group stops at the first run of two or more spaces, so the manufacturer keeps
	/// any single spaces it contains.
	/// </summary>
	[GeneratedRegex(@"^(.+?)\s{2,}(.+)$")]
	private static partial Regex ManufacturerPadRegex();

	/// <summary>
	/// Captures the digits inside the first bracket pair, such as "123" from "Foo [123]".
	/// </summary>
	[GeneratedRegex(@"\[(\d+)\]")]
	private static partial Regex BracketIdRegex();
}
