/*
 * Builds the outgoing DX cluster spot command and decides how long a repeat spot must wait.
 * RadioDx normalizes the call, mode and note, then validates them; a failure returns a plan with
 * only Error set, and success fills Call, Khz, Mode, Remarks and Command. SameQrgWaitSeconds is
 * independent and works from the last published spot's time, frequency and mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>
/// Formateo de spots salientes al cluster, alineado con MR-DX (MY3).
/// Comando: <c>DX &lt;frecuencia&gt; &lt;indicativo&gt; &lt;modo&gt; &lt;comentario&gt;</c>.
/// </summary>
public static class ClusterSpotComposer
{
    /// <summary>MY3: throttle de spot repetido en la misma QRG (el cluster también limita repetidos).</summary>
    public const int SameQrgThrottleSeconds = 300;

    /// <summary>Segundos que falta para repetir el mismo spot en la misma QRG (0 si se puede publicar ya).</summary>
    public static int SameQrgWaitSeconds(
        DateTimeOffset lastAt,
        double lastKhz,
        string? lastMode,
        double khz,
        string? mode,
        DateTimeOffset now)
    {
        // A default time means no earlier spot, so there is nothing to throttle.
        if (lastAt == default)
            return 0;
        // Counts as the same QRG when under 1 kHz apart and the mode matches ignoring case, with
        // null treated as empty.
        bool sameRadio = Math.Abs(khz - lastKhz) < 1.0
            && string.Equals(mode ?? "", lastMode ?? "", StringComparison.OrdinalIgnoreCase);
        if (!sameRadio)
            return 0;
        // Example: last spot 100 s ago on the same QRG gives 300 − 100 = 200 s still to wait.
        int elapsed = (int)(now - lastAt).TotalSeconds;
        return Math.Max(0, SameQrgThrottleSeconds - elapsed);
    }

    public static ClusterSpotPlan RadioDx(string call, double khz, string? mode, string? note)
    {
        var plan = new ClusterSpotPlan();
        call = (call ?? "").Trim().ToUpperInvariant();
        mode = (mode ?? "").Trim().ToUpperInvariant();
        // These placeholders count as no mode, so the mode check below rejects them.
        if (mode is "UNK" or "—") mode = "";
        note = (note ?? "").Trim();
        if (note.Length > 20)
            note = note[..20].Trim();

        // Checks run call, band, mode; only the first failure is reported.
        if (call.Length < 3)
        {
            plan.Error = I18n.T("cluster.spotNeedCall");
            return plan;
        }
        if (!Geo.IsAmateurBand(khz))
        {
            plan.Error = I18n.T("cluster.spotNeedRadio");
            return plan;
        }
        if (mode.Length == 0)
        {
            plan.Error = I18n.T("cluster.spotNeedMode");
            return plan;
        }

        var c = new List<string> { mode };
        if (note.Length > 0)
            c.Add(note);
        string comment = string.Join(' ', c);
        // Mode plus space plus a 20-character note can exceed 29, so the whole comment is cut
        // again.
        if (comment.Length > 29)
            comment = comment[..29].Trim();

        plan.Call = call;
        plan.Khz = khz;
        plan.Mode = mode;
        plan.Remarks = comment;
        // Invariant culture with one decimal, so 14074 kHz is sent as "14074.0".
        plan.Command = "DX " + khz.ToString("0.0", CultureInfo.InvariantCulture) + " " + call + " " + comment;
        return plan;
    }
}

/// <summary>
/// An empty Error marks a usable plan.
/// </summary>
public sealed class ClusterSpotPlan
{
    public double Khz { get; set; }
    public string Command { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string Call { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Error { get; set; } = "";
}
