/*
 * Three power states, Off, On and Standby; Off is the zero default.
 */
namespace HamCommandCenter.Core
{
    public enum PowerStat
    {
        Off = 0,
        On = 1,
        Standby = 2
    }
}
