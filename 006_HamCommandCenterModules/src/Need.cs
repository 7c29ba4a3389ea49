namespace HamCommandCenter.Modules;

/// <summary>What a module may ask its app for, by id. A module gets only what it asks for via a need.</summary>
public static class ModuleNeeds
{
	/// <summary>
	/// Each id is the exact text a manifest writes under needs, so renaming one breaks every module
	/// that already asks for it.
	/// </summary>
	public const string Rig = "rig";
	public const string Ptt = "ptt";
	public const string AudioRx = "audio.rx";
	public const string AudioTx = "audio.tx";
	/// <summary>Read the log. Ask, never expect.</summary>
	public const string Log = "log";
	/// <summary>The spot feed.</summary>
	public const string Spots = "spots";
	/// <summary>UTC time.</summary>
	public const string Clock = "clock";
	/// <summary>The station info: our grid square and call. Read only.</summary>
	public const string Info = "info";
	/// <summary>The world map: a module may draw its own markers onto it.</summary>
	public const string Map = "map";
	/// <summary>The rotator's headings. Read only.</summary>
	public const string Rotor = "rotor";

	/// <summary>
	/// The order here is only the order listed; a manifest's needs are ids, matched exactly, and
	/// nothing in the shown parse lowercases them.
	/// </summary>
	public static readonly IReadOnlyList<string> All = [Rig, Ptt, AudioRx, AudioTx, Log, Spots, Clock, Info, Map, Rotor];
}

/// <summary>The ops a module's frames may carry, kept out of CommandCenter so the registry entry
/// can name them: what a page may send, and what the radio pages accept from a module.</summary>
public static class ModuleOps
{
	public const string Tune = "tune";
	public const string Mode = "mode";
	public const string Passband = "passband";
	public const string Store = "store";
	public const string Flash = "flash";
	public const string Band = "band";
	/// <summary>Move to a named neighbour part of the band.</summary>
	public const string QsyBand = "qsy-band";
	public const string Hunt = "hunt";
	public const string CatLevel = "cat-level";
	public const string CatFunc = "cat-func";
	public const string PanelPick = "panel-pick";
	/// <summary>The CW ear tool's op from the client.</summary>
	public const string CwEar = "cw-ear";

	/// <summary>What a module frame may say to its host: sending a rig's tune or mode bytes can
	/// move the operator's rig, so the radio pages take only what ordinary input could.</summary>
	public static readonly IReadOnlyList<string> FromPage = [Tune, Mode, Passband, Store, Flash];

	/// <summary>What a radio page takes back from an embedded module's frames.</summary>
	public static readonly IReadOnlyList<string> FromRadio = [Tune, Band, QsyBand, Hunt, CatLevel, CatFunc];

	/// <summary>The message for an op neither list carries: a module bug, named by its id.</summary>
	public static string Unknown(string id, string op) => id + ": unknown op " + op;
}
