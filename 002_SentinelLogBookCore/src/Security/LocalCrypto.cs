/*
 * Keeps a 32-byte master key and uses it with AES-GCM to encrypt stored strings and to seal JSON
 * payloads. EnsureMasterKey gets the key from OsSecretStore, migrates it from a legacy plaintext
 * file, or generates a new one. EncryptText and DecryptText turn text into "enc:v1:" plus base64
 * of nonce, ciphertext and tag. SealPayload and OpenPayload wrap JSON in a timestamped envelope
 * under a separate SHA-256-derived key. OpenPayload rejects stale envelopes and nonces it has
 * already seen, using a process-wide dictionary. The WriteProtected helpers write files and then
 * try to make them owner-only.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace SentinelLogBook.Core.Security;

public static class LocalCrypto
{
    /// <summary>
    /// The prefix marks values that are already encrypted, so EncryptText passes them through and
    /// DecryptText returns unprefixed values unchanged; both can run over mixed stored data.
    /// </summary>
    public const string EncPrefix = "enc:v1:";
    /// <summary>
    /// This is both the clock skew OpenPayload allows and how long a seen nonce is remembered.
    /// </summary>
    public const int SealTtlSeconds = 45;
    private const int NonceLen = 12;

    /// <summary>
    /// Lookup order is OS store, then legacy file, then a fresh random key, and every path removes
    /// the legacy plaintext file. Each call repeats the store lookup, which may start an external
    /// process, so bulk callers can pass the key in.
    /// </summary>
    public static byte[] EnsureMasterKey()
    {
        RuntimePaths.EnsureRuntime();
        // A stored key longer than 32 bytes is cut to its first 32. A shorter one is ignored and
        // falls through.
        if (OsSecretStore.TryLoad(out var fromStore) && fromStore.Length >= 32)
        {
            OsSecretStore.DeleteFallbackFile();
            return fromStore[..32];
        }

        // The legacy key is stored before the file is deleted. If Store throws, DeleteFallbackFile
        // is never reached and the file remains.
        if (TryReadLegacyPlaintext(out var legacy))
        {
            OsSecretStore.Store(legacy);
            OsSecretStore.DeleteFallbackFile();
            return legacy;
        }

        var key = RandomNumberGenerator.GetBytes(32);
        OsSecretStore.Store(key);
        OsSecretStore.DeleteFallbackFile();
        return key;
    }

    /// <summary>
    /// Returns false when the file is absent or neither reading yields 32 bytes.
    /// </summary>
    static bool TryReadLegacyPlaintext(out byte[] key)
    {
        key = Array.Empty<byte>();
        var path = RuntimePaths.LegacyMasterKeyFile;
        if (!File.Exists(path))
            return false;
        // Strips trailing newlines so a key saved by a text editor still parses; a file of 32 or
        // more raw bytes is taken as the key directly, after base64 is tried.
        var raw = File.ReadAllBytes(path).AsSpan().Trim((byte)'\n').Trim((byte)'\r').ToArray();
        try
        {
            // Content is first read as base64, e.g. 44 characters decode to 32 bytes.
            var parsed = Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(raw));
            // A short decode falls through to the raw check. For example, 24 base64 characters
            // decode to 18 bytes, then the 24 raw bytes are also under 32, so the result is false.
            if (parsed.Length >= 32)
            {
                key = parsed[..32];
                return true;
            }
        }
        catch (FormatException)
        {
            // leave key empty
        }

        if (raw.Length >= 32)
        {
            key = raw[..32];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Null or empty input gives "". Output for 5 UTF-8 bytes is 12+5+16 = 33 bytes, or 44 base64
    /// characters after the prefix.
    /// </summary>
    public static string EncryptText(string plain, byte[]? key = null)
    {
        if (string.IsNullOrEmpty(plain) || plain.StartsWith(EncPrefix, StringComparison.Ordinal))
            return plain ?? "";
        key ??= EnsureMasterKey();
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var blob = new byte[nonce.Length + plain.Length + 16];
        nonce.CopyTo(blob, 0);
        // The 32-byte master key makes this AES-256 with a 16-byte tag.
        using var gcm = new AesGcm(key, 16);
        var data = System.Text.Encoding.UTF8.GetBytes(plain);
        var ct = new byte[data.Length];
        var tag = new byte[16];
        gcm.Encrypt(nonce, data, ct, tag);
        // The layout is nonce, ciphertext, tag, which DecryptText splits at fixed offsets.
        var packed = new byte[nonce.Length + ct.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, packed, 0, nonce.Length);
        Buffer.BlockCopy(ct, 0, packed, nonce.Length, ct.Length);
        Buffer.BlockCopy(tag, 0, packed, nonce.Length + ct.Length, tag.Length);
        return EncPrefix + Convert.ToBase64String(packed);
    }

    /// <summary>
    /// A wrong key or altered data makes Decrypt throw a CryptographicException. Bad base64 throws
    /// a FormatException.
    /// </summary>
    public static string DecryptText(string value, byte[]? key = null)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith(EncPrefix, StringComparison.Ordinal))
            return value ?? "";
        var packed = Convert.FromBase64String(value[EncPrefix.Length..]);
        var nonce = packed.AsSpan(0, NonceLen);
        var tag = packed.AsSpan(packed.Length - 16, 16);
        // The ciphertext is whatever lies between nonce and tag: 33 packed bytes give 33-12-16 =
        // 5.
        var ctLen = packed.Length - NonceLen - 16;
        var ct = packed.AsSpan(NonceLen, ctLen);
        var plain = new byte[ctLen];
        using var gcm = new AesGcm(key ?? EnsureMasterKey(), 16);
        gcm.Decrypt(nonce, ct, tag, plain);
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    public static bool IsEncrypted(string? value) =>
        value != null && value.StartsWith(EncPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Hashing the master key with a fixed label gives a separate 32-byte key, so envelopes and
    /// stored text never share a key.
    /// </summary>
    public static byte[] IngestKey() => SHA256.HashData(Concat(EnsureMasterKey(), "udp-ingest-v1"u8.ToArray()));

    /// <summary>
    /// Envelope fields are v for the version, ts for Unix seconds, n for the base64 nonce and c for
    /// the base64 ciphertext plus tag. The payload is serialized with camelCase property names.
    /// </summary>
    public static Dictionary<string, object?> SealPayload(object payload)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(IngestKey(), 16);
        gcm.Encrypt(nonce, plain, ct, tag);
        var combined = Concat(ct, tag);
        return new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["n"] = Convert.ToBase64String(nonce),
            ["c"] = Convert.ToBase64String(combined),
        };
    }

    /// <summary>
    /// Shared by all threads in the process and maps nonce text to the time it may be forgotten.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTimeOffset> SeenNonces = new();

    /// <summary>
    /// TryAdd fails when the nonce is already present, which marks a replay. Expired entries are
    /// pruned first, so a nonce is remembered for SealTtlSeconds.
    /// </summary>
    static bool IsReplay(string nonceBase64)
    {
        PruneSeenNonces();
        var expires = DateTimeOffset.UtcNow.AddSeconds(SealTtlSeconds);
        return !SeenNonces.TryAdd(nonceBase64, expires);
    }

    /// <summary>
    /// Removing entries while enumerating a ConcurrentDictionary is allowed and does not throw.
    /// </summary>
    static void PruneSeenNonces()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var kv in SeenNonces)
        {
            if (kv.Value < now)
                SeenNonces.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// Checks run in order: shape and version, timestamp, replay, then authenticated decryption. A
    /// missing property throws from GetProperty, and a tag mismatch throws a
    /// CryptographicException.
    /// </summary>
    public static JsonElement OpenPayload(JsonElement envelope)
    {
        if (envelope.ValueKind != JsonValueKind.Object || envelope.GetProperty("v").GetInt32() != 1)
            throw new InvalidOperationException("invalid ingest envelope");
        var ts = envelope.GetProperty("ts").GetInt64();
        // The absolute difference admits both past and future timestamps. A ts 50 seconds old is
        // rejected, one 40 seconds ahead is accepted.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > SealTtlSeconds)
            throw new InvalidOperationException("ingest envelope expired");
        var nonceText = envelope.GetProperty("n").GetString() ?? "";
        if (IsReplay(nonceText))
            throw new InvalidOperationException("ingest envelope replay detected");
        var nonce = Convert.FromBase64String(nonceText);
        var combined = Convert.FromBase64String(envelope.GetProperty("c").GetString() ?? "");
        // The last 16 bytes of c are the tag, matching Concat(ct, tag) in SealPayload.
        var ctLen = combined.Length - 16;
        var ct = combined.AsSpan(0, ctLen);
        var tag = combined.AsSpan(ctLen, 16);
        var plain = new byte[ctLen];
        using var gcm = new AesGcm(IngestKey(), 16);
        gcm.Decrypt(nonce, ct, tag, plain);
        return JsonSerializer.Deserialize<JsonElement>(plain);
    }

    /// <summary>
    /// Creates the parent directory first. The permission change is attempted only off Windows, and
    /// its failure is ignored.
    /// </summary>
    internal static void WriteProtected(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        TryRestrict(path);
    }

    internal static void WriteProtectedText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        TryRestrict(path);
    }

    static void TryRestrict(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    static byte[] Concat(byte[] a, byte[] b)
    {
        var o = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, o, 0, a.Length);
        Buffer.BlockCopy(b, 0, o, a.Length, b.Length);
        return o;
    }
}
