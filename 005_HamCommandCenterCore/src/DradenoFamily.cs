using System;
using System.Security.Cryptography;
using System.Text;

namespace HamCommandCenter.Core;

/// <summary>
/// Derived access keys for the family apps. Each token is recomputed from the
/// program id and an embedded pepper that is only masked, not kept secret.
/// </summary>
public static class DradenoFamily
{
    public const string HamCommandCenter = "ham-command-center";
    public const string SentinelLogBook = "sentinel-logbook";
    public const string MissionControlRoom = "mission-control-room";
    public const string HamBridge = "hambridge";
    public const string AprsControl = "aprs-control";

    /// <summary>Every family program id.</summary>
    public static readonly string[] Programs =
    [
        HamCommandCenter, SentinelLogBook, MissionControlRoom, HamBridge, AprsControl,
    ];
    /// <summary>
    /// The pepper has the same length as this array. Each byte is XORed with a SHA-256 mask byte,
    /// so the array must not be longer than 32 bytes.
    /// </summary>
    private static readonly byte[] Mixed =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    private const string MaskSeed = "DRADENO Software/family-v1";

    /// <summary>This ham app's own token (`ham-command-center`).</summary>
    public static string ThisApp => Token(HamCommandCenter);

    /// <summary>`base64url(HMAC-SHA256(pepper, "dradeno/" + program))` for one peer.</summary>
    public static string Token(string program)
    {
        // Ids are trimmed and lower-cased, so " HamBridge " gives the same token as "hambridge".
        // Null or blank falls back to this app's id.
        program = (program ?? "").Trim().ToLowerInvariant();
        if (program.Length == 0) program = HamCommandCenter;
        var raw = HMACSHA256.HashData(Pepper(), Encoding.UTF8.GetBytes("dradeno/" + program));
        // base64url without padding. A 32-byte HMAC is 44 base64 characters, one of them '=', so
        // every token is 43 characters.
        return Convert.ToBase64String(raw).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>Whether <paramref name="key"/> matches any family peer token.</summary>
    public static bool IsFamilyToken(string key)
    {
        var k = (key ?? "").Trim();
        // Keys shorter than 24 characters are rejected before any HMAC work. A real token, at 43
        // characters, is always longer.
        if (k.Length < 24) return false;
        foreach (var program in Programs)
            if (string.Equals(Token(program), k, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>XOR-unmask the embedded pepper: obfuscation, not a secret.</summary>
    private static byte[] Pepper()
    {
        // The mask is derived from the fixed seed, so changing MaskSeed changes every family
        // token.
        var mask = SHA256.HashData(Encoding.UTF8.GetBytes(MaskSeed));
        var pepper = new byte[Mixed.Length];
        for (var i = 0; i < Mixed.Length; i++) pepper[i] = (byte)(Mixed[i] ^ mask[i]);
        return pepper;
    }
}
