namespace HamCommandCenter.Core.Radio;

/// <summary>
/// Which dial frequency the spectrum collectors use: a mouse hold wins,
/// otherwise the rig's CAT frequency, FA first. The desk dial only remains
/// as a fallback before any CAT payload arrives.
/// </summary>
public static class ScopeDial
{
    public static ulong Hz(ulong catHz, ulong deskDialHz, ulong holdHz, bool holding)
    {
        // The hold frequency counts only while holding and receivable; otherwise the CAT frequency
        // is used, then the desk dial. When none is receivable, the CAT value is returned anyway.
        if (holding && Geo.IsReceivableHz(holdHz)) return holdHz;
        if (Geo.IsReceivableHz(catHz)) return catHz;
        return Geo.IsReceivableHz(deskDialHz) ? deskDialHz : catHz;
    }
}
