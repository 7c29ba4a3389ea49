/*
 * Names two path choices, AnalogSideband and DataPkt; AnalogSideband is the zero default.
 */
namespace HamCommandCenter.Core
{
    public enum CatDigitalPath
    {
        AnalogSideband = 0,
        DataPkt = 1
    }
}
