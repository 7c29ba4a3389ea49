using System;

namespace HamCommandCenter.Core;

/// <summary>
/// Política CAT alineada con LogUR: el modo AF de la radio manda. No mover a USB/LSB solo por
/// elegir banda u Olivia; evitar reescrituras redundantes (MY3 lo lee como problema).
/// </summary>
public static class CatModePolicy
{
    /// <summary>
    /// True only when the mode maps to PKTUSB or PKTLSB; any other mapping, including an empty one,
    /// counts as non-digital.
    /// </summary>
    public static bool IsDataFamily(string mode)
    {
        string m = HamlibNet.MapMode(mode);
        return m == "PKTUSB" || m == "PKTLSB";
    }

    /// <summary>Orden o filtro que implica modo de banda telefónica (SSB/USB/LSB).</summary>
    public static bool IsPhoneRequest(string mode)
    {
        // Null becomes empty and matches none of the phone names, so null is never a phone
        // request.
        string u = (mode ?? "").Trim().ToUpperInvariant();
        return u is "SSB" or "USB" or "LSB" or "PHONE" or "FONIA" or "VOICE" or "AM" or "FM";
    }

    /// <summary>
    /// Ya está en el modo que pediríamos (mismo Hamlib o ambos de la familia PKT).
    /// </summary>
    public static bool SameRigMode(string? current, string requested)
    {
        string cur = HamlibNet.MapMode(current);
        string req = HamlibNet.MapMode(requested);
        // An unmapped mode on either side never counts as a match, so the caller will send a mode
        // command.
        if (cur.Length == 0 || req.Length == 0) return false;
        if (string.Equals(cur, req, StringComparison.OrdinalIgnoreCase)) return true;
        // PKTUSB and PKTLSB count as the same mode, so switching between them triggers no rewrite.
        return IsDataFamily(cur) && IsDataFamily(req);
    }

    public static bool NeedsModeCommand(string? current, string requested)
        => !SameRigMode(current, requested);

    /// <summary>Passband a Hamlib solo si ni el modo actual ni el pedido son digitales.</summary>
    public static int PassbandForModeChange(string? current, string requested, int currentPassbandHz)
    {
        // A passband of zero or less also yields 0, so no width is sent.
        bool noneDigital = !IsDataFamily(current) && !IsDataFamily(requested);
        return noneDigital && currentPassbandHz > 0 ? currentPassbandHz : 0;
    }

    /// <summary>
    /// Modo CAT para el TRX tras aplicar ruta operativa. Modo no digital ⇒ se devuelve tal cual.
    /// Digital: si ya está en PKT o la ruta pide PKT* ⇒ PKT*; si no, USB
    /// (un PTT no convierte el audio en modo Datos LogUR).
    /// </summary>
    public static string ApplyRigPath(string? hamlibMode, double khz, CatDigitalPath path, string? current)
    {
        // A non-digital mode comes back as it was passed in, without mapping.
        if (!IsDataFamily(hamlibMode))
            return hamlibMode;
        if (path == CatDigitalPath.DataPkt || IsDataFamily(current))
        {
            string mapped = HamlibNet.MapMode(hamlibMode);
            // Falls back to PKTUSB if the mode maps to nothing.
            return mapped.Length > 0 ? mapped : "PKTUSB";
        }
        // Digital work without the PKT path and not already in PKT goes out as plain USB.
        return "USB";
    }
}
