namespace HamCommandCenter.Modules;

/// <summary>The panel ids a module may name. A module's panels only ever go where the operator
/// puts them, so naming one here gives nothing away.</summary>
public static class ModulePanels
{
	/// <summary>
	/// Map, Cluster, Rf, Mem, Atr and Rotor are also reserved as side-page keys; Wf and Af are not.
	/// </summary>
	public const string Map = "map";
	public const string Cluster = "cluster";
	public const string Wf = "wf";
	public const string Af = "af";
	public const string Rf = "rf";
	public const string Mem = "mem";
	public const string Atr = "atr";
	public const string Rotor = "rotor";

	/// <summary>
	/// Problem checks a manifest's panels against this list after trimming and lowercasing, so
	/// adding an id here makes it installable at once.
	/// </summary>
	public static readonly IReadOnlyList<string> All = [Map, Cluster, Wf, Af, Rf, Mem, Atr, Rotor];
}
