/*
 * Two RF scope modes, Center and Fixed; Center is the zero default.
 */
namespace HamCommandCenter.Core.Radio
{
    public enum RfScopeMode
    {
        Center = 0,
        Fixed = 1
    }
}
