/*
 * Defines three value sets for desk controls: LED states, key states and icon choices.
 */
namespace HamCommandCenter.App.Controls;

public enum DeskLedState
{
	Off,
	On,
	Warn,
	Fault
}

public enum DeskKeyState
{
	Idle,
	Armed,
	Pressed,
	Halt
}

public enum DeskIcon
{
	Mark,
	Antenna,
	Tuner,
	Map,
	Log,
	Cluster,
	Digi,
	Setup,
	Dxp,
	Halt,
	Cq,
	Phone,
	Cw,
	Alert,
	Search
}
