/*
 * Defines the API scope names, a caller record that checks scopes through an implied hierarchy,
 * and helpers that generate, hash and store API keys. ResolveBootstrap first calls
 * LocalCrypto.EnsureMasterKey. It then tries the BOOTSTRAP_API_KEY environment variable, then the
 * key file, then a new random key. It writes the environment or generated value to the key file,
 * encrypted by LocalCrypto.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SentinelLogBook.Core.Security;

/// <summary>Permisos de llaves API (multiusuario).</summary>
public static class ApiScopes
{
    public const string Read = "read";
    public const string Write = "write";
    public const string Sync = "sync";

    public static readonly string[] Known = [Read, Write, Sync];
}

public sealed record Principal(
    Guid UserId,
    Guid OrganizationId,
    string? Username,
    IReadOnlyList<string> Scopes,
    string? KeyLabel,
    string Role = "op",
    bool CanWrite = true)
{
    public bool IsAdmin => Role.Equals("admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scopes are trimmed and lowercased, and blank ones are dropped. They are then expanded: admin
    /// or * grants anything, sync implies write and read, and write implies read. With Scopes ["
    /// SYNC "], Allows("write") is true. A principal with no non-blank scope gets false even when
    /// nothing is needed.
    /// </summary>
    public bool Allows(params string[] needed)
    {
        var have = new HashSet<string>(
            Scopes.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim().ToLowerInvariant()));
        if (have.Count == 0)
            return false;
        if (have.Contains("admin") || have.Contains("*"))
            return true;
        if (have.Contains("sync"))
        {
            have.Add("read");
            have.Add("write");
        }

        if (have.Contains("write"))
            have.Add("read");
        return needed.All(n => have.Contains(n.ToLowerInvariant()));
    }
}

public static class ApiToken
{
    public const string LegacyDefault = "dev-key-change-me";
    public const int MinKeyLength = 24;

    /// <summary>
    /// A key counts as a placeholder when it is empty, equals LegacyDefault or is shorter than
    /// MinKeyLength, so a 23-character key is refused and a 24-character one is accepted.
    /// </summary>
    public static bool IsPlaceholder(string? value)
    {
        var v = (value ?? "").Trim();
        return v.Length == 0 || v == LegacyDefault || v.Length < MinKeyLength;
    }

    /// <summary>Genera una llave API segura (256 bits, Base64URL).</summary>
    public static string Generate()
    {
        // 32 bytes encode to 44 Base64 characters with one '=' pad, so the URL-safe token is 43
        // characters.
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters; the token is not trimmed
    /// first.
    /// </summary>
    public static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// Token de sistema (bootstrap): env, o archivo, o genera uno nuevo.
    /// </summary>
    public static string ResolveBootstrap()
    {
        LocalCrypto.EnsureMasterKey();
        var env = (Environment.GetEnvironmentVariable("BOOTSTRAP_API_KEY") ?? "").Trim();
        if (!IsPlaceholder(env))
        {
            WriteKeyFile(env);
            return env;
        }

        var fromFile = ReadKeyFile();
        if (!IsPlaceholder(fromFile))
            return fromFile;

        var generated = Generate();
        WriteKeyFile(generated);
        return generated;
    }

    public static string ReadKeyFile()
    {
        var path = RuntimePaths.ApiKeyFile;
        if (!File.Exists(path))
            return "";
        var raw = File.ReadAllText(path).Trim();
        if (raw.Length == 0)
            return "";
        if (!LocalCrypto.IsEncrypted(raw))
        {
            // A plaintext file is re-encrypted in place; if that write fails, the plain key is
            // still returned.
            try { WriteKeyFile(raw); } catch { }
            return raw;
        }

        try
        {
            return LocalCrypto.DecryptText(raw);
        }
        catch
        {
            // An undecryptable file reads as empty, which ResolveBootstrap treats as a placeholder
            // and replaces with a new key.
            return "";
        }
    }

    public static void WriteKeyFile(string token)
    {
        LocalCrypto.WriteProtectedText(RuntimePaths.ApiKeyFile, LocalCrypto.EncryptText(token.Trim()) + "\n");
    }
}
