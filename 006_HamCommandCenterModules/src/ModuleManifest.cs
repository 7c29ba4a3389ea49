using System.Text.Json;
using System.Text.Json.Serialization;

namespace HamCommandCenter.Modules;

/// <summary>A module folder's module.json: the rail entry and everything else the client needs
/// before it loads anything. The contract number is the whole compatibility promise, the API in
/// CommandCenter.cs is the contract.</summary>
public sealed record ModuleManifest
{
	/// <summary>The contract this build speaks, matching CommandCenter.ModuleApi.Version.</summary>
	public const int CurrentContract = 1;

	public const string DeskKind = "desk";
	public const string ToolKind = "tool";

	static readonly JsonSerializerOptions Json = new()
	{
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true
	};

	/// <summary>A lowercase id used for the rail entry and the layouts list (e.g. my-station).</summary>
	public string Id { get; init; } = "";
	/// <summary>Shown on the rail tile and in the layouts list.</summary>
	public string Name { get; init; } = "";
	/// <summary>An advisory build stamp; the contract number is what a build checks against.</summary>
	public string Version { get; init; } = "0.0.0";
	/// <summary>The contract this module expects.</summary>
	public int Contract { get; init; } = CurrentContract;
	/// <summary>Advisory, an older core flags rather than hard-refuses a module: a build stamp the
	/// module was made against ("0.4.0"), with an optional comparison stamp in front of it
	/// (">=0.5.0"). A module with no stamp fits any core.</summary>
	public string Core { get; init; } = "";
	/// <summary>"desk" (the default) is a whole composition with a rail tile of its own. "tool" is a
	/// small module with no tile of its own. An unknown kind fails at load (Problem).</summary>
	public string Kind { get; init; } = DeskKind;

	public bool IsTool => string.Equals(Kind, ToolKind, StringComparison.OrdinalIgnoreCase);
	public ModuleRail Rail { get; init; } = new();
	/// <summary>The modes this module is meant for.</summary>
	public string[] Modes { get; init; } = [];
	/// <summary>What this module asks its app for, by id, from <see cref="ModuleNeeds.All"/>.</summary>
	public string[] Needs { get; init; } = [];
	/// <summary>Which radio panels this module needs, by id, from <see cref="ModulePanels.All"/>.
	/// Empty means none: only the core panels show.</summary>
	public string[] Panels { get; init; } = [];
	/// <summary>Which of the world map's layers this module draws on, by id, from
	/// <see cref="MapLayers"/>. Null when it draws on none.</summary>
	public string? Map { get; init; }
	/// <summary>The DLL file name carrying the desk's engine.</summary>
	public string Assembly { get; init; } = "";

	/// <summary>Which pages the client loads into its panes; null keeps a module rail-only.</summary>
	public ModuleUi? Ui { get; init; }

	/// <summary>Reads a manifest text, leaning on the rules Problem holds.</summary>
	/// <exception cref="FormatException">Reports what is wrong.</exception>
	public static ModuleManifest Parse(string json)
	{
		var m = JsonSerializer.Deserialize<ModuleManifest>(json, Json)
			?? throw new FormatException("module.json is empty");
		// Problem runs on the raw values before they are trimmed and lowercased, so it does its
		// own trimming and lowercasing to judge them the same way.
		if (m.Problem() is { } problem) throw new FormatException("module.json: " + problem);
		// the panel ids are like the ids: kept exact and lowercased, so the client's own membership
		// checks take them.
		var map = m with
		{
			Id = m.Id.Trim().ToLowerInvariant(),
			Panels = m.Panels?.Select(p => p.Trim().ToLowerInvariant()).Distinct().ToArray(),
			Map = string.IsNullOrWhiteSpace(m.Map) ? null : m.Map.Trim().ToLowerInvariant()
		};
		return map;
	}

	/// <summary>The layers a module's map overlay may ride, by id.</summary>
	public static readonly string[] MapLayers = ["psk", "voacap", "tropo"];

	/// <summary>The text to write back into module.json.</summary>
	public string ToJson() => JsonSerializer.Serialize(this, Json);

	/// <summary>Null while the manifest is fit to install, otherwise what is wrong with it.</summary>
	public string? Problem()
	{
		var id = (Id ?? "").Trim();
		// The length is measured after trimming, so surrounding spaces don't count toward the 32.
		if (id.Length is 0 or > 32) return "id must be 1-32 characters";
		foreach (var c in id)
			if (!char.IsAsciiLetterOrDigit(c) && c != '-')
				return "id may only use letters, digits and '-'";
		if (string.IsNullOrWhiteSpace(Name)) return "name is required";
		if (Contract != CurrentContract)
			return "contract " + Contract + " is not " + CurrentContract;
		// Kind is compared ignoring case, so "Tool" and "DESK" both pass, and Kind itself keeps
		// the manifest's casing.
		if (!string.Equals(Kind, DeskKind, StringComparison.OrdinalIgnoreCase) && !IsTool)
			return "kind must be desk or tool";
		if (Panels is { } panels)
		{
			foreach (var p in panels)
				if (!ModulePanels.All.Contains((p ?? "").Trim().ToLowerInvariant()))
					return "panels: unknown " + p + " (known: " + string.Join(", ", ModulePanels.All) + ")";
		}
		// A null or blank map means no layer and is not an error.
		if (!string.IsNullOrWhiteSpace(Map) && !MapLayers.Contains(Map.Trim().ToLowerInvariant()))
			return "map: unknown " + Map + " (known: " + string.Join(", ", MapLayers) + ")";
		if (Ui is { } ui)
		{
			// Only Desk is required; an empty Strip passes IsSafePath, which treats an empty path
			// as nothing to serve.
			if (string.IsNullOrWhiteSpace(ui.Desk)) return "ui.desk is required when ui is given";
			// the pages load in frames, a path that escaped the module folder would read another
			// module's served pages under this one's id.
			foreach (var page in new[] { ui.Desk, ui.Strip })
				if (!ModuleUi.IsSafePath(page)) return "ui page must be a path inside the module folder: " + page;
			// A side page's own message is returned as is; it already names the ui.side field.
			if (ui.Side is { } side && side.Problem() is { } problem) return problem;
		}
		return null;
	}

	/// <summary>Whether this build can fit a module that wants a newer core than it has.</summary>
	public bool FitsCore(string coreVersion)
	{
		// Only leading '>', '=' and spaces are removed, so ">=0.5.0" and "0.5.0" both mean at
		// least 0.5.0; any other prefix makes the parse fail.
		var wanted = (Core ?? "").Trim().TrimStart('>', '=', ' ');
		if (wanted.Length == 0) return true;
		// An unparsable stamp on either side gives false, so a bad core string flags the module
		// rather than fitting it. Example: wanted "0.5.0", core "0.4.2" gives false.
		return System.Version.TryParse(wanted, out var need)
			&& System.Version.TryParse(coreVersion, out var have)
			&& have >= need;
	}
}

/// <summary>Which of a module's pages the client loads, by path inside its folder.</summary>
public sealed record ModuleUi
{
	/// <summary>The module's own page, shown expanded.</summary>
	public string Desk { get; init; } = "";
	/// <summary>Loaded beside a radio's strip, never a control.</summary>
	public string Strip { get; init; } = "";
	/// <summary>One tile on the radio base plate.</summary>
	public ModuleSidePage? Side { get; init; }

	/// <summary>A page path is plain: no slash at either end, no backslashes, no ":", "?" or "#",
	/// no dot segments. The client frames these, so a page path that escapes the module folder
	/// would read another module's pages under this one's id. An empty path passes: nothing to
	/// serve.</summary>
	public static bool IsSafePath(string path)
	{
		var p = (path ?? "").Trim();
		if (p.Length == 0) return true;
		// A leading slash would make the path rooted rather than relative to the module folder;
		// ':' also shuts out drive letters and schemes, '?' and '#' a query or fragment on the
		// framed page.
		if (p.Length > 200 || p.StartsWith('/') || p.StartsWith('\\') || p.Contains(':') || p.Contains('?') || p.Contains('#'))
			return false;
		// Splitting on both separators means an empty segment catches a trailing or doubled slash,
		// and ".." is caught in any position.
		foreach (var seg in p.Split('/', '\\'))
			if (seg.Length == 0 || seg == "." || seg == "..") return false;
		return true;
	}
}

/// <summary>One base-plate tile's page: the key names its slot, the label its chip.</summary>
public sealed record ModuleSidePage
{
	public string Key { get; init; } = "";
	public string Label { get; init; } = "";
	public string Page { get; init; } = "";

	/// <summary>Null while the entry is fit to install, otherwise what is wrong with it. The slot
	/// keys are lowercased letters, digits and '-', and the core panels keep their own keys, so a
	/// module pane never writes over one of them.</summary>
	public string? Problem()
	{
		var key = (Key ?? "").Trim().ToLowerInvariant();
		// The key is lowercased first, so "Psk" is accepted as "psk"; the stored Key itself keeps
		// its casing.
		if (key.Length is 0 or > 16 || !key.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
			return "ui.side.key must be 1-16 of a-z, 0-9 or -";
		// Wf and Af are not in this check, so a module may use either as its tile's key.
		if (key is ModulePanels.Map or ModulePanels.Cluster or ModulePanels.Rf or ModulePanels.Mem or ModulePanels.Atr or ModulePanels.Rotor)
			return "ui.side.key " + key + " is a core panel";
		// The label length is counted after trimming: 1 to 8 characters.
		if ((Label ?? "").Trim() is { Length: 0 or > 8 })
			return "ui.side.label must be 1-8 characters";
		// a client frames this page, so it has to stay inside the module folder
		if (string.IsNullOrWhiteSpace(Page) || !ModuleUi.IsSafePath(Page))
			return "ui.side.page must be a path inside the module folder: " + Page;
		return null;
	}
}

/// <summary>A module's rail entry.</summary>
public sealed record ModuleRail
{
	/// <summary>Shown on the rail tile.</summary>
	public string Label { get; init; } = "";
	/// <summary>A translation key for the label.</summary>
	public string LabelKey { get; init; } = "";
	public string Icon { get; init; } = "";
	/// <summary>
	/// 100 is the order a rail entry gets when the manifest gives none.
	/// </summary>
	public int Order { get; init; } = 100;
	/// <summary>A translation key for the tile's tip.</summary>
	public string TipKey { get; init; } = "";
	public bool Visible { get; init; } = true;
}
