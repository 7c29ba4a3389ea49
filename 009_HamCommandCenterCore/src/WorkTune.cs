using System;

namespace HamCommandCenter.Core;

// Pure data-mode tuning math. No I/O.
public static class WorkTune
{
    public const int ZoomHz = 5000;
    public const int CwWidthHz = 500;      // box: CW filter
    public const int UsbWidthHz = 2400;    // box: USB filter
    public const int AfskPitchHz = 700;    // standard audio tone → -700 dial
    public const int RttyWidthHz = 300;    // box: RTTY filter
    public const int DefaultShiftHz = 170; // RTTY mark-space separation
    public const int RttyAfMarkHz = 2125;

    // Rig mode name for the CAT/profile → name mapping.
    public static bool TryMode(string? mode, out string cat)
    {
        // Null becomes empty and falls to the default, so unknown or missing names yield an empty
        // cat and false.
        cat = (mode ?? "").Trim().ToUpperInvariant() switch
        {
            "CW" => "CW",
            "CWR" or "CW-R" => "CWR",
            "RTTY" => "RTTY",
            "RTTYR" or "RTTY-R" => "RTTYR",
            _ => "",
        };
        return cat.Length > 0;
    }

    // Startup/return rig mode: rtty work → RTTY, anything else → USB.
    public static string EnterMode(string? work) =>
        string.Equals(work, "rtty", StringComparison.OrdinalIgnoreCase) ? "RTTY" : "USB";

    // The filter width the two-box FIL readout should reflect on this work.
    public static int EnterWidthHz(string? work) =>
        string.Equals(work, "rtty", StringComparison.OrdinalIgnoreCase) ? RttyWidthHz : UsbWidthHz;

    // USB dial for a signal centred audio_tone above the dial.
    // Out-of-range pitch falls back to 700. Zero when non-positive.
    public static long UsbDial(long carrierHz, int pitchHz)
    {
        // Pitch 200..1500 inclusive is accepted; carrier 14,080,700 with pitch 700 gives dial
        // 14,080,000.
        int pitch = pitchHz >= 200 && pitchHz <= 1500 ? pitchHz : AfskPitchHz;
        long dial = carrierHz - pitch;
        return dial > 0 ? dial : 0;
    }

    // Signed RTTY space offset from mark: -shift normally, +shift reversed.
    // Out-of-range shift falls back to 170.
    public static int SpaceOffsetHz(int shiftHz, bool reverse)
    {
        // Shift 50..850 inclusive is accepted; shift 170 reversed gives +170, normal gives -170.
        int shift = shiftHz >= 50 && shiftHz <= 850 ? shiftHz : DefaultShiftHz;
        return reverse ? shift : -shift;
    }

    // Where the two RTTY AF tones centre in the spectrum (diagnostic):
    // centre = mark + shift/2 normal, mark - shift/2 reverse.
    public static float RttyAfCenterHz(float markHz, float shiftHz, bool reverse) =>
        reverse ? markHz - shiftHz / 2f : markHz + shiftHz / 2f;

    // The signal-view frequency at a clicked x between the two filter boxes.
    public static long HzAt(long centerHz, int spanHz, double fraction)
    {
        // A zero or negative centre or span means no view is set, so zero is returned rather than
        // a bogus frequency.
        if (centerHz <= 0 || spanHz <= 0) return 0;
        // Clicks outside the view are pinned to its edges instead of extrapolating past the span.
        fraction = Math.Clamp(fraction, 0, 1);
        // Integer half of an odd span truncates: span 2401 at centre 14,070,000 gives left edge
        // 14,068,800, so fraction 1 lands on 14,071,201.
        return centerHz - spanHz / 2 + (long)Math.Round(fraction * spanHz);
    }
}
