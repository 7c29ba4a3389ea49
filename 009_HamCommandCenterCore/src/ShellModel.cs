/*
 * Formats the chrome's clock, station and status texts and its lamps only from the values passed
 * in. Capture reads no shared state, so equal inputs always give an equal ShellFace.
 */
using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>What the window's chrome shows at one moment: the texts of the top ribbon and the lamps beside them.</summary>
public sealed record ShellFace(
    string Utc, string Local, string Date, string Station, string Brand, string Mode,
    string Dx, string Solar, string Prop, string Desk, string Rig, string Tx,
    bool RigOn, bool Transmitting, bool Log, bool Map, bool Cluster, bool Setup);

/// <summary>Turns the station's state into the chrome's face; pure, so the ribbon reads the same from any caller.</summary>
public static class ShellModel
{
    public static ShellFace Capture(
        DateTime utc, DateTime local,
        bool identityOk, string call, string grid,
        string notConfigured, string brand,
        string mode, string dx,
        string solar, string prop,
        string desk,
        bool catOn, string catLabel,
        bool transmitting, string txText, string rxText,
        string page,
        bool logOn, bool mapOn,
        string deskAux, string workModule)
    {
        var inv = CultureInfo.InvariantCulture;
        // A blank mode, DX or desk text shows as an em dash.
        static string OrDash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();
        // Example: call " k1abc " with grid "fn42" gives "K1ABC · FN42"; a blank grid gives
        // "K1ABC"; with identityOk false, the notConfigured text is shown instead.
        var station = identityOk
            ? string.Join(" · ", new[] { call, grid }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim().ToUpperInvariant()))
            : notConfigured;
        // The date is day, month abbreviation, year and weekday, upper-cased. The Map lamp needs
        // both mapOn and an aux desk of "map"; Cluster and Setup light on case-insensitive matches
        // alone.
        return new ShellFace(
            utc.ToString("HH:mm:ss", inv), local.ToString("HH:mm:ss", inv),
            utc.ToString("dd-MMM-yyyy · ddd", inv).ToUpperInvariant(),
            station, brand, OrDash(mode), OrDash(dx), solar ?? "", prop ?? "", OrDash(desk), catLabel ?? "",
            transmitting ? txText : rxText,
            catOn, transmitting,
            Log: logOn,
            Map: mapOn && string.Equals(deskAux, "map", StringComparison.OrdinalIgnoreCase),
            Cluster: string.Equals(deskAux, "cluster", StringComparison.OrdinalIgnoreCase),
            Setup: string.Equals(page, "settings", StringComparison.OrdinalIgnoreCase));
    }
}
