/*
 * Enumerates scan states; Off is zero, so default(ScanState) is Off.
 */
namespace HamCommandCenter.Core.Radio.Memories;

public enum ScanState
{
    Off = 0,
    Settling = 1,
    Listening = 2,
    Holding = 3,
}
