/*
 * Derives shared tokens for sibling programs, separate from per-user keys. NormalizeProgram maps
 * aliases to canonical ids. Token computes HMAC-SHA256 over a fixed prefix plus that id, keyed by
 * a pepper unmasked from a stored 32-byte table. The token checks recompute the token for each
 * listed program and compare it ordinally with the presented key.
 */
using System.Security.Cryptography;
using System.Text;

namespace SentinelLogBook.Core.Security;

/// <summary>Tokens compartidos con los programas hermanos, no los de cada usuario.</summary>
public static class DradenoFamily
{
    public const string SentinelLogBook = "sentinel-logbook";
    public const string HamCommandCenter = "ham-command-center";
    public const string MissionControlRoom = "mission-control-room";
    public const string HamConsole = "ham-console";
    public const string HamBridge = "hambridge";
    public const string AprsControl = "aprs-control";

    private const string MaskSeed = "DRADENO Software/family-v1";
    private static readonly byte[] Mixed = new byte[32];

    public static readonly string[] Programs =
    [
        HamCommandCenter,
        SentinelLogBook,
        MissionControlRoom,
        HamBridge,
        AprsControl,
    ];

    public static readonly string[] StationCompanions =
    [
        HamCommandCenter,
        HamConsole,
        MissionControlRoom,
    ];

    /// <summary>
    /// Blank input becomes SentinelLogBook. The values ham-console, hamconsole and lorralor become
    /// HamCommandCenter, and mcr or mission-control become MissionControlRoom. Any other value
    /// passes through lowercased, so unknown names still get a token.
    /// </summary>
    public static string NormalizeProgram(string? program)
    {
        var p = (program ?? "").Trim().ToLowerInvariant();
        if (p.Length == 0)
            return SentinelLogBook;
        if (p is HamConsole or "lorralor" or "hamconsole")
            return HamCommandCenter;
        if (p is "mcr" or "mission-control")
            return MissionControlRoom;
        return p;
    }

    public static string Token(string program)
    {
        program = NormalizeProgram(program);
        var key = Pepper();
        var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("dradeno/" + program));
        // The 32-byte MAC becomes 43 URL-safe Base64 characters, above the 24-character minimum
        // checked below.
        return Convert.ToBase64String(mac).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// HamConsole is absent from Programs, but Token normalises it to HamCommandCenter, so its key
    /// still matches.
    /// </summary>
    public static bool IsFamilyToken(string? key)
    {
        var k = (key ?? "").Trim();
        if (k.Length < 24)
            return false;
        foreach (var program in Programs)
        {
            if (string.Equals(Token(program), k, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    public static bool IsStationCompanionToken(string? key)
    {
        var k = (key ?? "").Trim();
        if (k.Length < 24)
            return false;
        foreach (var p in StationCompanions)
        {
            if (string.Equals(Token(p), k, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Both sides are normalised, so a label suffix of mcr matches MissionControlRoom, while an
    /// empty suffix becomes SentinelLogBook, which is not a companion.
    /// </summary>
    public static bool IsStationCompanionLabel(string? label)
    {
        var trimmed = (label ?? "").Trim().ToLowerInvariant();
        if (!trimmed.StartsWith("dradeno:", StringComparison.Ordinal))
            return false;
        var program = trimmed["dradeno:".Length..];
        return StationCompanions.Any(p =>
            string.Equals(NormalizeProgram(p), NormalizeProgram(program), StringComparison.Ordinal));
    }

    /// <summary>
    /// Table and digest are both 32 bytes, so every digest byte is used.
    /// </summary>
    private static byte[] Pepper()
    {
        var keystream = SHA256.HashData(Encoding.UTF8.GetBytes(MaskSeed));
        var raw = new byte[Mixed.Length];
        for (var i = 0; i < Mixed.Length; i++)
            raw[i] = (byte)(Mixed[i] ^ keystream[i]);
        return raw;
    }
}
