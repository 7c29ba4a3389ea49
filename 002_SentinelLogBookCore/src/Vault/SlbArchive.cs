/*
 * Builds and opens password-protected .slb packages. CreateAsync writes a JSON manifest and the
 * caller's disk files into a temporary zip, encrypts that zip in 1 MiB AES-GCM chunks under a
 * PBKDF2-derived key, then moves the result into place. ExtractAsync decrypts to a temporary zip
 * inside the extraction directory and keeps each zip member only after checking it against the
 * size and SHA-256 the manifest declares. The envelope is magic bytes, a length-prefixed JSON
 * header, then length-prefixed chunks, each followed by its tag. Temporary files are removed in
 * finally blocks whether the operation succeeds or fails.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SentinelLogBook.Core.Vault;

/// <summary>Manifest at the root of an encrypted .slb distribution / master package.</summary>
public sealed class SlbManifest
{
    /// <summary>
    /// These defaults equal SlbArchive.FormatId and SlbArchive.FormatVersion, which
    /// ValidateManifest demands on both create and extract.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; set; } = "sentinel.logbook.slb";
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; } = 2;
    /// <summary>
    /// ValidateManifest accepts only the three SlbPackageTypes strings here, matched
    /// case-sensitively.
    /// </summary>
    [JsonPropertyName("packageType")] public string PackageType { get; set; } = "user-all";
    [JsonPropertyName("product")] public string Product { get; set; } = "Sentinel LogBook";
    [JsonPropertyName("version")] public string Version { get; set; } = "1.5.74";
    [JsonPropertyName("createdUtc")] public string CreatedUtc { get; set; } = "";
    [JsonPropertyName("stamp")] public string Stamp { get; set; } = "";
    [JsonPropertyName("sourceServer")] public string SourceServer { get; set; } = "";
    [JsonPropertyName("subjectCallsign")] public string SubjectCallsign { get; set; } = "";
    [JsonPropertyName("activeLog")] public string ActiveLog { get; set; } = "";
    /// <summary>
    /// Logs and Artifacts feed ExpectedMembers, so every path, size and hash listed here must match
    /// exactly one zip member on extraction; Users and Grants are only carried in the JSON.
    /// </summary>
    [JsonPropertyName("logs")] public List<SlbLogEntry> Logs { get; set; } = new();
    [JsonPropertyName("artifacts")] public List<SlbArtifactEntry> Artifacts { get; set; } = new();
    [JsonPropertyName("users")] public List<SlbUserEntry> Users { get; set; } = new();
    [JsonPropertyName("grants")] public List<SlbGrantEntry> Grants { get; set; } = new();
}

/// <summary>Log-sharing grant included in a user/server SLB package.</summary>
public sealed class SlbGrantEntry
{
    [JsonPropertyName("ownerCallsign")] public string OwnerCallsign { get; set; } = "";
    [JsonPropertyName("logSlug")] public string LogSlug { get; set; } = "";
    [JsonPropertyName("granteeCallsign")] public string GranteeCallsign { get; set; } = "";
    [JsonPropertyName("canWrite")] public bool CanWrite { get; set; }
}

/// <summary>SLB package classes produced/accepted by the vault.</summary>
public static class SlbPackageTypes
{
    public const string UserAll = "user-all";
    public const string UserLog = "user-log";
    public const string Master = "master";

    /// <summary>
    /// Returns false for master and for any other string, including null.
    /// </summary>
    public static bool IsUser(string value) => value is UserAll or UserLog;
}

/// <summary>Password-protected .slb archive of Sentinel LogBook packages.</summary>
public static class SlbArchive
{
    /// <summary>
    /// Written into both the manifest and the envelope header; DecryptAsync rejects a header
    /// carrying any other format or version.
    /// </summary>
    public const string FormatId = "sentinel.logbook.slb";
    public const int FormatVersion = 2;
    public const string Extension = ".slb";
    /// <summary>
    /// Lengths are counted in UTF-16 chars, not bytes.
    /// </summary>
    public const int MinimumPassphraseLength = 12;
    public const int MaximumPassphraseLength = 256;
    /// <summary>
    /// DecryptAsync rejects headers with a different count, so changing this makes files written
    /// with the old count unreadable.
    /// </summary>
    public const int KdfIterations = 600_000;

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SLB2\r\n\x1A\n");
    /// <summary>
    /// Plaintext bytes per chunk (1 MiB); also stored in and checked against the header.
    /// </summary>
    private const int ChunkSize = 1_048_576;
    /// <summary>
    /// Also reused as the salt length in EncryptAsync and DecryptAsync.
    /// </summary>
    private const int TagSize = 16;
    /// <summary>
    /// Caps the header allocation in DecryptAsync at 64 KiB before the header is parsed.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024;
    /// <summary>
    /// Limit on the summed uncompressed size of extracted members (256 GiB).
    /// </summary>
    private const long MaxExtractedBytes = 256L * 1024 * 1024 * 1024;

    /// <summary>
    /// Serialized with default options, and its exact bytes become part of every chunk's associated
    /// data, so editing the stored header makes every chunk fail authentication.
    /// </summary>
    private sealed class SlbEnvelopeHeader
    {
        public string Format { get; set; } = "";
        public int Version { get; set; }
        public string Kdf { get; set; } = "";
        public int Iterations { get; set; }
        public string Salt { get; set; } = "";
        public string Cipher { get; set; } = "";
        public int ChunkSize { get; set; }
        public string NoncePrefix { get; set; } = "";
        public long PayloadBytes { get; set; }
    }

    /// <summary>
    /// Case-insensitive suffix check; null, empty or whitespace paths return false.
    /// </summary>
    public static bool IsSlbPath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are member names inside the package and values are disk paths. The manifest's declared
    /// sizes and hashes are not computed here; they must already match the files or ExtractAsync
    /// will reject the package.
    /// </summary>
    public static async Task CreateAsync(
        string slbPath,
        SlbManifest manifest,
        IReadOnlyDictionary<string, string> diskFilesByRelativePath,
        string passphrase,
        CancellationToken ct = default)
    {
        ValidatePassphrase(passphrase);
        ValidateManifest(manifest);
        // GetFullPath first, so a bare file name still yields its parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(slbPath))!);
        // Random GUID names keep concurrent creates for the same target from colliding; both temps
        // are opened with CreateNew.
        var zipPath = slbPath + "." + Guid.NewGuid().ToString("N") + ".zip.tmp";
        var encryptedPath = slbPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var zipStream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                // The manifest is always the first entry written.
                var json = JsonSerializer.Serialize(manifest, SlbManifestJson.Options);
                var e = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
                await using (var s = e.Open()) await s.WriteAsync(Encoding.UTF8.GetBytes(json), ct);

                foreach (var (rel, disk) in diskFilesByRelativePath)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!File.Exists(disk))
                        throw new FileNotFoundException("missing pack member", disk);
                    var entryName = NormalizeEntry(rel);
                    // Checked after normalization, so "/manifest.json" or "\\manifest.json" is
                    // refused as well.
                    if (entryName == "manifest.json")
                        throw new InvalidOperationException("manifest.json is reserved");
                    var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                    await using var src = new FileStream(disk, FileMode.Open, FileAccess.Read, FileShare.Read);
                    await using var dst = entry.Open();
                    await src.CopyToAsync(dst, ct);
                }
            }

            // Runs only after the using block has disposed the archive, so the zip's central
            // directory is complete on disk.
            await EncryptAsync(zipPath, encryptedPath, passphrase, ct);
            // The target is replaced only after encryption finished, so a failure earlier leaves
            // any existing .slb untouched.
            File.Move(encryptedPath, slbPath, overwrite: true);
            TryRestrictFile(slbPath);
        }
        finally
        {
            // After a successful move encryptedPath no longer exists, and TryDelete simply finds
            // nothing.
            TryDelete(zipPath);
            TryDelete(encryptedPath);
        }
    }

    /// <summary>Extract into <paramref name="extractDir"/> and return parsed manifest.</summary>
    public static async Task<(SlbManifest Manifest, string ExtractDir)> ExtractAsync(
        string slbPath,
        string extractDir,
        string passphrase,
        CancellationToken ct = default)
    {
        if (!File.Exists(slbPath))
            throw new FileNotFoundException("slb not found", slbPath);
        ValidatePassphrase(passphrase);
        Directory.CreateDirectory(extractDir);
        // The plaintext zip lives inside extractDir under a random name and is removed in the
        // finally block.
        var zipPath = Path.Combine(extractDir, ".payload-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await DecryptAsync(slbPath, zipPath, passphrase, ct);
            // Reached only when every chunk has authenticated, so the zip bytes are exactly those
            // that were encrypted.
            using var zip = ZipFile.OpenRead(zipPath);
            var manifestEntry = zip.GetEntry("manifest.json")
                ?? throw new InvalidOperationException("manifest.json missing from .slb");
            // Rejects a manifest whose uncompressed length exceeds 1 MiB before it is read.
            if (manifestEntry.Length > 1_048_576) throw new InvalidOperationException("manifest.json is too large");
            SlbManifest manifest;
            await using (var ms = manifestEntry.Open())
            {
                manifest = await JsonSerializer.DeserializeAsync<SlbManifest>(ms, SlbManifestJson.Options, ct)
                    ?? throw new InvalidOperationException("invalid manifest.json");
            }
            ValidateManifest(manifest);
            var expected = ExpectedMembers(manifest);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            long extracted = 0;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Entries with an empty Name are directory entries (full name ends in a slash) and
                // are skipped without being marked as seen.
                if (string.IsNullOrEmpty(entry.Name)) continue;
                var normalized = NormalizeEntry(entry.FullName);
                // Duplicates are judged after normalization, so "logs\\a.db" and "logs/a.db"
                // collide.
                if (!seen.Add(normalized)) throw new InvalidOperationException("duplicate SLB member: " + normalized);
                if (normalized == "manifest.json") continue;
                if (!expected.TryGetValue(normalized, out var declared))
                    throw new InvalidOperationException("undeclared SLB member: " + normalized);
                // Uses the uncompressed length from the zip directory and compares it before any
                // bytes are written.
                if (entry.Length != declared.Bytes) throw new InvalidOperationException("size mismatch for " + normalized);
                // Checked arithmetic throws OverflowException instead of wrapping past the limit
                // test.
                extracted = checked(extracted + entry.Length);
                if (extracted > MaxExtractedBytes) throw new InvalidOperationException("SLB extracted size exceeds the safety limit");
                // Second containment test on top of NormalizeEntry's segment rules.
                var dest = SafeDestination(extractDir, normalized);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                await using (var es = entry.Open())
                await using (var outFs = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await es.CopyToAsync(outFs, ct);
                    await outFs.FlushAsync(ct);
                }
                // The hash is taken from the written file, so it covers what was actually
                // decompressed.
                if (!string.Equals(Sha256File(dest), declared.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("sha256 mismatch for " + normalized);
            }
            // Every declared member must have appeared; the first absent one is named in the
            // error.
            if (expected.Keys.Any(path => !seen.Contains(path)))
                throw new InvalidOperationException("missing SLB member: " + expected.Keys.First(path => !seen.Contains(path)));
            return (manifest, extractDir);
        }
        finally
        {
            // Only the temporary zip is deleted here; extracted members stay in extractDir.
            TryDelete(zipPath);
        }
    }

    /// <summary>Resolve a root-relative forward-slash path after extraction.</summary>
    public static string? ResolvePackFile(string extractDir, string relativeForwardSlash)
    {
        // Returns null both for paths rejected by NormalizeEntry or SafeDestination and for files
        // that do not exist.
        try
        {
            var file = SafeDestination(extractDir, NormalizeEntry(relativeForwardSlash));
            return File.Exists(file) ? file : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static async Task EncryptAsync(string plainPath, string encryptedPath, string passphrase, CancellationToken ct)
    {
        // Fresh 16-byte salt and 8-byte nonce prefix per file, so the key and nonces differ
        // between packages even with the same passphrase.
        var salt = RandomNumberGenerator.GetBytes(TagSize);
        var noncePrefix = RandomNumberGenerator.GetBytes(8);
        // Recorded so decryption knows when to stop and can detect dropped trailing chunks; a
        // valid zip is never empty, satisfying DecryptAsync's PayloadBytes > 0 check.
        var payloadBytes = new FileInfo(plainPath).Length;
        var h = new SlbEnvelopeHeader
        {
            Format = FormatId,
            Version = FormatVersion,
            Kdf = "PBKDF2-HMAC-SHA256",
            Iterations = KdfIterations,
            Salt = Convert.ToBase64String(salt),
            Cipher = "AES-256-GCM-CHUNKED",
            ChunkSize = ChunkSize,
            NoncePrefix = Convert.ToBase64String(noncePrefix),
            PayloadBytes = payloadBytes
        };
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(h);
        // 32 bytes gives the AES-256 key named in the header.
        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, KdfIterations, HashAlgorithmName.SHA256, 32);
        try
        {
            await using var input = new FileStream(plainPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using var output = new FileStream(encryptedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await output.WriteAsync(Magic, ct);
            await WriteInt32Async(output, headerBytes.Length, ct);
            await output.WriteAsync(headerBytes, ct);
            using var aes = new AesGcm(key, TagSize);
            var plain = new byte[ChunkSize];
            // Chunk counter that feeds both the nonce and the associated data; starts at zero on
            // each side.
            uint index = 0;
            while (true)
            {
                // ReadChunkAsync fills the whole buffer except at end of file, so every chunk but
                // the last is exactly ChunkSize, which DecryptAsync enforces.
                var read = await ReadChunkAsync(input, plain, ct);
                if (read == 0) break;
                var cipher = new byte[read];
                var tag = new byte[TagSize];
                var nonce = Nonce(noncePrefix, index);
                // Associated data ties each tag to this file's header and this chunk's position,
                // so chunks cannot be reordered or moved between files undetected.
                aes.Encrypt(nonce, plain.AsSpan(0, read), cipher, tag, AssociatedData(headerBytes, index));
                // On-disk chunk record: 4-byte little-endian plaintext length, ciphertext of that
                // same length, then the 16-byte tag.
                await WriteInt32Async(output, read, ct);
                await output.WriteAsync(cipher, ct);
                await output.WriteAsync(tag, ct);
                index++;
            }
            await output.FlushAsync(ct);
        }
        finally
        {
            // The key is wiped even when writing fails or is cancelled.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static async Task DecryptAsync(string encryptedPath, string plainPath, string passphrase, CancellationToken ct)
    {
        await using var input = new FileStream(encryptedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var magic = new byte[Magic.Length];
        await ReadExactlyAsync(input, magic, ct);
        // The magic must match exactly before any header parsing.
        if (!CryptographicOperations.FixedTimeEquals(magic, Magic))
            throw new InvalidOperationException("unsupported or unencrypted SLB file");
        var headerLength = await ReadInt32Async(input, ct);
        if (headerLength <= 0 || headerLength > MaxHeaderBytes)
            throw new InvalidOperationException("invalid SLB envelope header");
        var headerBytes = new byte[headerLength];
        await ReadExactlyAsync(input, headerBytes, ct);
        var h = JsonSerializer.Deserialize<SlbEnvelopeHeader>(headerBytes)
            ?? throw new InvalidOperationException("invalid SLB envelope header");
        // Every parameter must equal this code's constants; there is no negotiation of algorithm,
        // chunk size or iteration count.
        if (h.Format != FormatId || h.Version != FormatVersion || h.Kdf != "PBKDF2-HMAC-SHA256"
            || h.Cipher != "AES-256-GCM-CHUNKED" || h.Iterations != KdfIterations || h.ChunkSize != ChunkSize
            || h.PayloadBytes <= 0)
            throw new InvalidOperationException("unsupported SLB v2 envelope");
        var salt = Convert.FromBase64String(h.Salt);
        var noncePrefix = Convert.FromBase64String(h.NoncePrefix);
        // Base64 that decodes to the wrong length is refused before key derivation.
        if (salt.Length != TagSize || noncePrefix.Length != 8)
            throw new InvalidOperationException("invalid SLB cryptographic parameters");
        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, h.Iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            await using var output = new FileStream(plainPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var aes = new AesGcm(key, TagSize);
            long remaining = h.PayloadBytes;
            uint index = 0;
            while (remaining > 0)
            {
                var plainLength = await ReadInt32Async(input, ct);
                // Example with PayloadBytes 2,500,000: remaining exceeds ChunkSize for the first
                // two chunks, so each must be 1,048,576; then remaining is 402,848 and the next
                // length may be 1 to 402,848.
                if (plainLength <= 0 || plainLength > ChunkSize || plainLength > remaining
                    || (remaining > ChunkSize && plainLength != ChunkSize))
                    throw new InvalidOperationException("invalid SLB encrypted chunk");
                var cipher = new byte[plainLength];
                var tag = new byte[TagSize];
                await ReadExactlyAsync(input, cipher, ct);
                await ReadExactlyAsync(input, tag, ct);
                var plain = new byte[plainLength];
                try
                {
                    // A wrong passphrase yields a different key, and the tag check then throws
                    // CryptographicException.
                    aes.Decrypt(Nonce(noncePrefix, index), cipher, tag, plain, AssociatedData(headerBytes, index));
                }
                catch (CryptographicException ex)
                {
                    // Never expose raw authentication/machine exceptions to the UI.
                    throw new InvalidOperationException("SLB password is incorrect or the file was modified", ex);
                }
                // Plaintext is written before later chunks are verified; ExtractAsync only opens
                // this file after the whole loop completes.
                await output.WriteAsync(plain, ct);
                CryptographicOperations.ZeroMemory(plain);
                remaining -= plainLength;
                index++;
            }
            // Extra bytes after the declared payload are rejected, so data cannot be appended.
            if (input.ReadByte() != -1)
                throw new InvalidOperationException("unexpected data after SLB payload");
            await output.FlushAsync(ct);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Keys are normalized member paths mapped to declared size and hash: each log's database file,
    /// its ADIF file when one is named, and each artifact. Reserved names, negative sizes, blank
    /// hashes and duplicates throw.
    /// </summary>
    private static Dictionary<string, (long Bytes, string Sha256)> ExpectedMembers(SlbManifest manifest)
    {
        var result = new Dictionary<string, (long Bytes, string Sha256)>(StringComparer.Ordinal);
        void Add(string path, long bytes, string sha)
        {
            var p = NormalizeEntry(path);
            if (p == "manifest.json" || bytes < 0 || string.IsNullOrWhiteSpace(sha) || !result.TryAdd(p, (bytes, sha)))
                throw new InvalidOperationException("invalid or duplicate manifest member: " + path);
        }
        foreach (var log in manifest.Logs)
        {
            Add(log.Database, log.Bytes, log.Sha256);
            if (!string.IsNullOrWhiteSpace(log.Adif)) Add(log.Adif!, log.AdifBytes, log.AdifSha256);
        }
        foreach (var artifact in manifest.Artifacts) Add(artifact.Path, artifact.Bytes, artifact.Sha256);
        return result;
    }

    private static void ValidateManifest(SlbManifest manifest)
    {
        if (!string.Equals(manifest.Format, FormatId, StringComparison.Ordinal) || manifest.FormatVersion != FormatVersion)
            throw new InvalidOperationException("unsupported SLB format; only secure SLB v2 is accepted");
        // Same three values as the SlbPackageTypes constants.
        if (manifest.PackageType is not ("user-all" or "user-log" or "master"))
            throw new InvalidOperationException("invalid SLB package type");
    }

    private static void ValidatePassphrase(string passphrase)
    {
        if (string.IsNullOrWhiteSpace(passphrase)
            || passphrase.Length < MinimumPassphraseLength
            || passphrase.Length > MaximumPassphraseLength)
            throw new InvalidOperationException($"SLB password must contain {MinimumPassphraseLength}–{MaximumPassphraseLength} characters");
    }

    /// <summary>
    /// Converts backslashes to slashes and strips leading slashes, then rejects empty, rooted, or
    /// "."/".."/empty segments. Example: "\\logs\\a.db" becomes "logs/a.db", while "logs//a.db" and
    /// "a/../b" throw.
    /// </summary>
    private static string NormalizeEntry(string value)
    {
        var p = (value ?? "").Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(p) || Path.IsPathRooted(p) || p.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidOperationException("invalid SLB member path: " + value);
        return p;
    }

    /// <summary>
    /// Requires the resolved path to start with the root plus a separator, so "/x/root2/f" does not
    /// pass for root "/x/root"; matching ignores case only on Windows.
    /// </summary>
    private static string SafeDestination(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(r, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException("invalid SLB member path");
        return full;
    }

    /// <summary>
    /// 12-byte GCM nonce: the 8-byte random prefix followed by the big-endian chunk index, e.g.
    /// index 1 ends in 00 00 00 01.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, uint index)
    {
        var result = new byte[12];
        prefix.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(8), index);
        return result;
    }

    /// <summary>
    /// Header bytes followed by the big-endian chunk index.
    /// </summary>
    private static byte[] AssociatedData(byte[] header, uint index)
    {
        var result = new byte[header.Length + 4];
        header.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(header.Length), index);
        return result;
    }

    /// <summary>
    /// Returns less than the buffer length only at end of stream; 0 means no data was left.
    /// </summary>
    private static async Task<int> ReadChunkAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Unlike ReadChunkAsync, running out of data before the buffer is full throws.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (n == 0) throw new InvalidOperationException("truncated SLB file");
            total += n;
        }
    }

    /// <summary>
    /// Length fields are little-endian, unlike the big-endian index in nonces and associated data.
    /// </summary>
    private static async Task<int> ReadInt32Async(Stream stream, CancellationToken ct)
    {
        var b = new byte[4];
        await ReadExactlyAsync(stream, b, ct);
        return BinaryPrimitives.ReadInt32LittleEndian(b);
    }

    private static async Task WriteInt32Async(Stream stream, int value, CancellationToken ct)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, value);
        await stream.WriteAsync(b, ct);
    }

    /// <summary>
    /// Lowercase hex; ExtractAsync compares it case-insensitively with the manifest value.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed; other exceptions such as UnauthorizedAccessException
        // still propagate.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { /* best effort */ }
    }

    private static void TryRestrictFile(string path)
    {
        try
        {
            // Sets owner read/write only on non-Windows systems; any failure is ignored and the
            // file keeps its default permissions.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception) { /* best effort */ }
    }
}

/// <summary>JSON options for .slb manifest (indented, null-omitting).</summary>
public static class SlbManifestJson
{
    /// <summary>
    /// Used both when writing and reading manifest.json; null properties are omitted from the
    /// written JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
