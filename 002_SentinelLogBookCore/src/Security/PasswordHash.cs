/*
 * Validates callsign-style user names and password rules. Passwords are stored as
 * "pbkdf2$iterations$salt$hash" with PBKDF2-SHA256 and checked by a constant-time comparison. It
 * also creates random hex session tokens and their SHA-256 digests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Security;

public static class PasswordHash
{
    /// <summary>
    /// Applies only to new hashes. Verify reads the count from the stored string, so older hashes
    /// still check.
    /// </summary>
    private const int Iterations = 210000;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    public const int MinLength = 8;
    public const int MaxLength = 128;

    /// <summary>
    /// Allows 2 to 16 characters: a first letter or digit, then letters, digits or slashes.
    /// </summary>
    private static readonly Regex CallsignPattern =
        new("^[a-z0-9][a-z0-9/]{1,15}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Removes every space and lowercases before matching. " W1 AW " becomes "w1aw" and passes,
    /// while "1234" fails for having no letter.
    /// </summary>
    public static string NormalizeCallsign(string callsign)
    {
        var normalized = (callsign ?? "")
            .Trim()
            .ToLowerInvariant()
            .Replace(" ", "");
        if (!CallsignPattern.IsMatch(normalized) || !normalized.Any(char.IsLetter))
            throw new InvalidOperationException("callsign must be 2–16 characters: letters, digits, optional /");
        return normalized;
    }

    public static string NormalizeUsername(string username) => NormalizeCallsign(username);

    /// <summary>
    /// Checks only the 8 to 128 length; null counts as empty and fails.
    /// </summary>
    public static void EnsurePassword(string password)
    {
        var p = password ?? "";
        if (p.Length < MinLength || p.Length > MaxLength)
            throw new InvalidOperationException($"password must be {MinLength}–{MaxLength} characters");
    }

    /// <summary>
    /// Upper case and digits use Unicode categories. Any non-letter, non-digit character, including
    /// a space, counts as a symbol.
    /// </summary>
    public static void EnsureStrongPassword(string password)
    {
        EnsurePassword(password);
        var p = password ?? "";
        if (!p.Any(char.IsUpper) || !p.Any(char.IsDigit) || !p.Any(c => !char.IsLetterOrDigit(c)))
            throw new InvalidOperationException("password must include an uppercase letter, a number, and a symbol");
    }

    /// <summary>
    /// A 16-byte salt and 32-byte hash appear as 24 and 44 base64 characters.
    /// </summary>
    public static string Hash(string password)
    {
        EnsurePassword(password);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// Malformed input returns false instead of throwing. The derived length follows the stored
    /// hash, and a null password is tried as empty.
    /// </summary>
    public static bool Verify(string password, string stored)
    {
        var parts = (stored ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2") return false;
        if (!int.TryParse(parts[1], out var iters) || iters < 1) return false;
        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException) { return false; }
        var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iters, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters.
    /// </summary>
    public static string NewSessionToken() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(KeySize)).ToLowerInvariant();

    /// <summary>
    /// The same token always gives the same 64-character lowercase digest, so digests can be
    /// compared directly.
    /// </summary>
    public static string TokenDigest(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
