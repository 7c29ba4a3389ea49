/*
 * Creates the rig control for a given number and hands it an EngineLog.
 */
namespace HamCommandCenter.Core.Radio
{
    public interface IRigControlFactory
    {
        IRigControl Create(int number, EngineLog log);
    }
}
