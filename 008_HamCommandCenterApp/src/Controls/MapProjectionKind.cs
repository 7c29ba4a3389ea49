/*
 * Defines the two map projection choices, Mercator and azimuthal, as an enum.
 */
namespace HamCommandCenter.App.Controls;

public enum MapProjectionKind
{
	Mercator,
	Azimuthal
}
