/*
 * Picks the Club Log application key: an operator value that is exactly 40 hex characters, after
 * trimming, is returned lowercased. Otherwise a built-in key is built by XORing a stored 20-byte
 * table with a SHA-256 digest of a fixed string and hex-encoding the result.
 */
using System.Security.Cryptography;
using System.Text;

namespace SentinelLogBook.Core.Security;

/// <summary>
/// App key de Club Log que usa el programa.
/// Opcionalmente el operador puede inyectar la suya si tiene formato válido.
/// </summary>
public static class ClubLogApp
{
    private static readonly byte[] Mixed = new byte[20];

    public static string Resolve(string? userOverride = null)
    {
        var candidate = (userOverride ?? "").Trim();
        if (IsKey(candidate))
            return candidate.ToLowerInvariant();
        return Decode();
    }

    public static bool IsKey(string? value)
    {
        var v = (value ?? "").Trim();
        if (v.Length != 40)
            return false;
        foreach (var ch in v)
        {
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F')))
                return false;
        }

        return true;
    }

    private static string Decode()
    {
        var k = SHA256.HashData(Encoding.UTF8.GetBytes("SentinelLogBook/ClubLog"));
        var raw = new byte[Mixed.Length];
        // Only the first 20 of the 32 digest bytes are used, giving a 40-character lowercase hex
        // key that itself passes IsKey.
        for (var i = 0; i < Mixed.Length; i++)
            raw[i] = (byte)(Mixed[i] ^ k[i]);
        return Convert.ToHexString(raw).ToLowerInvariant();
    }
}
