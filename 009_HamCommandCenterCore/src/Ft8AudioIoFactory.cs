/*
 * Picks the FT8 audio backend: when WinMM is supported, a WinMM device pair with the capture and
 * playback names resolved by Ft8AudioDevices; otherwise a SilentFt8AudioIo.
 */
using HamCommandCenter.Audio;

namespace HamCommandCenter.Core;

public static class Ft8AudioIoFactory
{
    public static IFt8AudioIo Create(string? capture = null, string? playback = null)
    {
        if (Ft8WinmmAudio.IsSupported)
            return new Ft8WinmmAudio(Ft8AudioDevices.ResolveCapture(capture), Ft8AudioDevices.ResolvePlayback(playback));
        return new SilentFt8AudioIo();
    }
}
