/*
 * Keeps the 32-byte master key in the platform's secret facility. On Windows that is Credential
 * Manager holding a DPAPI-wrapped blob, on macOS the keychain through the security tool, and on
 * Linux the Secret Service through secret-tool. If none works, the key goes to an AES-GCM wrapped
 * file. TryLoad tries these in platform order and returns false instead of throwing. Store deletes
 * the wrapped file once an OS store succeeds and otherwise writes it. Command-line tools exchange
 * the key as base64 through Run, and files wrapped with the legacy key are rewrapped when loaded.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace SentinelLogBook.Core.Security;

/// <summary>
/// Stores the master key in an operating-system secret store when possible.
/// Falls back to a machine- and user-bound wrapped file if OS storage is unavailable.
/// </summary>
public static class OsSecretStore
{
    /// <summary>
    /// This is the Windows credential target and the keychain service name. Linux uses the separate
    /// attributes service=SentinelLogBook and key=MasterKey.
    /// </summary>
    public const string ServiceName = "SentinelLogBook.MasterKey";
    /// <summary>
    /// File name read from the CREDENTIALS_DIRECTORY directory.
    /// </summary>
    internal const string SystemdCredentialId = "sentinel-master-wrap";

    /// <summary>
    /// Optional DPAPI entropy. Unprotect needs the same bytes, so changing them makes stored blobs
    /// unreadable.
    /// </summary>
    static readonly byte[] Entropy =
        "SentinelLogBook.MasterKey.v1"u8.ToArray();

    /// <summary>
    /// Only the current platform's branch is tried before the wrapped file. Any exception gives
    /// false with an empty key.
    /// </summary>
    public static bool TryLoad(out byte[] key)
    {
        key = Array.Empty<byte>();
        try
        {
            if (OperatingSystem.IsWindows() && TryLoadWindows(out key))
                return key.Length >= 32;

            if (OperatingSystem.IsMacOS() && TryLoadCommand("security",
                    ["find-generic-password", "-s", ServiceName, "-a", Environment.UserName, "-w"], out key))
                return key.Length >= 32;

            if (OperatingSystem.IsLinux() && TryLoadCommand("secret-tool",
                    ["lookup", "service", "SentinelLogBook", "key", "MasterKey"], out key))
                return key.Length >= 32;

            return TryLoadProtectedFile(out key) && key.Length >= 32;
        }
        catch (Exception)
        {
            key = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Keys under 32 bytes are rejected and longer ones are truncated. If no OS store succeeds,
    /// WriteProtectedFile runs and may throw.
    /// </summary>
    public static void Store(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length < 32)
            throw new ArgumentException("master key must be 32 bytes", nameof(key));
        var normalized = key[..32];

        if (OperatingSystem.IsWindows() && TryStoreWindows(normalized))
        {
            TryDelete(RuntimePaths.ProtectedKeyFallbackFile);
            return;
        }

        if (OperatingSystem.IsMacOS() && TryStoreKeychain(normalized))
        {
            TryDelete(RuntimePaths.ProtectedKeyFallbackFile);
            return;
        }

        if (OperatingSystem.IsLinux() && TryStoreSecretTool(normalized))
        {
            TryDelete(RuntimePaths.ProtectedKeyFallbackFile);
            return;
        }

        WriteProtectedFile(normalized);
    }

    /// <summary>
    /// Deletes the legacy plaintext key file, not the wrapped fallback file.
    /// </summary>
    public static void DeleteFallbackFile() => TryDelete(RuntimePaths.LegacyMasterKeyFile);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static bool TryLoadWindows(out byte[] key)
    {
        key = Array.Empty<byte>();
        // CredRead allocates a native buffer that the finally block releases with CredFree.
        if (!Native.CredRead(ServiceName, Native.CredTypeGeneric, 0, out var ptr))
            return false;
        try
        {
            var credential = Marshal.PtrToStructure<Native.CREDENTIAL>(ptr);
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
                return false;
            var protectedBlob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, protectedBlob, 0, protectedBlob.Length);
            key = Unprotect(protectedBlob);
            return key.Length >= 32;
        }
        finally
        {
            Native.CredFree(ptr);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static bool TryStoreWindows(byte[] key)
    {
        // The blob is pinned so the garbage collector cannot move it while the struct holds its
        // address during CredWrite.
        var protectedBlob = Protect(key);
        var pinned = GCHandle.Alloc(protectedBlob, GCHandleType.Pinned);
        try
        {
            var credential = new Native.CREDENTIAL
            {
                Type = Native.CredTypeGeneric,
                TargetName = ServiceName,
                CredentialBlobSize = (uint)protectedBlob.Length,
                CredentialBlob = pinned.AddrOfPinnedObject(),
                Persist = Native.CredPersistLocalMachine,
                UserName = Environment.UserName,
                Comment = "Sentinel LogBook",
            };
            if (Native.CredWrite(ref credential, 0))
                return true;

            // Some Windows virtual/session policies reject local-machine credentials.
            // Enterprise persistence remains DPAPI-wrapped and does not expose plaintext.
            credential.Persist = Native.CredPersistEnterprise;
            return Native.CredWrite(ref credential, 0);
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// CurrentUser scope means only the same Windows user can unwrap the blob.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static byte[] Protect(byte[] key) =>
        ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static byte[] Unprotect(byte[] blob)
    {
        try
        {
            return ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // A blob DPAPI cannot unwrap yields an empty key, so the caller treats it as missing.
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Output is trimmed to drop the tool's trailing newline before base64 decoding. Empty output
    /// or a nonzero exit gives false.
    /// </summary>
    static bool TryLoadCommand(string file, string[] args, out byte[] key)
    {
        key = Array.Empty<byte>();
        var output = Run(file, args, null);
        if (string.IsNullOrWhiteSpace(output))
            return false;
        key = FromPayload(output.Trim());
        return key.Length >= 32;
    }

    static bool TryStoreCommand(string file, string[] args) => Run(file, args, null) != null;

    /// <summary>
    /// With -U an existing item is updated. Success is reported only if reading it back returns
    /// identical bytes.
    /// </summary>
    static bool TryStoreKeychain(byte[] key)
    {
        var payload = ToPayload(key);
        // security -i reads the command on stdin, which keeps the secret out of the argument list.
        var command = $"add-generic-password -U -s {ServiceName} -a \"{Environment.UserName}\" -w {payload}\n";
        if (Run("security", ["-i"], command) == null)
            return false;
        return TryLoadCommand("security",
                ["find-generic-password", "-s", ServiceName, "-a", Environment.UserName, "-w"], out var stored)
            && stored.AsSpan().SequenceEqual(key);
    }

    /// <summary>
    /// secret-tool reads the secret from stdin, and success means exit code 0.
    /// </summary>
    static bool TryStoreSecretTool(byte[] key)
    {
        var payload = ToPayload(key);
        return Run("secret-tool", ["store", "--label", "Sentinel LogBook master key",
            "service", "SentinelLogBook", "key", "MasterKey"], payload) != null;
    }

    /// <summary>
    /// Returns stdout only on exit code 0. A failed start, an exception, a nonzero exit, or running
    /// past 4000 ms gives null, and on timeout the whole process tree is killed.
    /// </summary>
    static string? Run(string file, IReadOnlyList<string> args, string? stdin)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = file,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin != null,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var p = System.Diagnostics.Process.Start(info);
            if (p == null)
                return null;
            if (stdin != null)
            {
                p.StandardInput.Write(stdin);
                // Closing stdin signals end of input, so the tool stops waiting for more.
                p.StandardInput.Close();
            }
            if (!p.WaitForExit(4000))
            {
                try { p.Kill(entireProcessTree: true); } catch (Exception) { }
                return null;
            }
            return p.ExitCode == 0 ? p.StandardOutput.ReadToEnd() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The layout is 12-byte nonce, ciphertext, 16-byte tag. The 60-byte minimum guarantees at
    /// least 32 ciphertext bytes, since 60-28 = 32.
    /// </summary>
    internal static bool TryLoadProtectedFile(out byte[] key)
    {
        key = Array.Empty<byte>();
        var path = RuntimePaths.ProtectedKeyFallbackFile;
        if (!File.Exists(path)) return false;
        var blob = File.ReadAllBytes(path);
        if (blob.Length < 12 + 16 + 32) return false;
        var nonce = blob.AsSpan(0, 12);
        var tag = blob.AsSpan(blob.Length - 16, 16);
        var cipher = blob.AsSpan(12, blob.Length - 28);

        if (TryDecrypt(PreferredWrapKey(), nonce, cipher, tag, out key))
            return true;

        // One-way upgrade from the legacy hostname/user wrap to systemd-creds wrap.
        if (TryDecrypt(LegacyWrapKey(), nonce, cipher, tag, out key))
        {
            // A failed rewrite is ignored, and the unwrapped key is still returned.
            try { WriteProtectedFile(key); } catch (Exception) { }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Truncates to 32 bytes and returns false for shorter plaintext. A tag mismatch gives false
    /// instead of throwing.
    /// </summary>
    static bool TryDecrypt(byte[] wrap, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ct,
        ReadOnlySpan<byte> tag, out byte[] key)
    {
        key = Array.Empty<byte>();
        try
        {
            var plain = new byte[ct.Length];
            using var gcm = new AesGcm(wrap, 16);
            gcm.Decrypt(nonce, ct, tag, plain);
            key = plain.Length >= 32 ? plain[..32] : plain;
            return key.Length >= 32;
        }
        catch (CryptographicException)
        {
            key = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Writes the same layout TryLoadProtectedFile reads, replacing any existing file. The
    /// owner-only mode is best effort.
    /// </summary>
    internal static void WriteProtectedFile(byte[] key)
    {
        RuntimePaths.EnsureRuntime();
        var wrap = PreferredWrapKey();
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[key.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(wrap, 16);
        gcm.Encrypt(nonce, key, ct, tag);
        var blob = new byte[nonce.Length + ct.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
        Buffer.BlockCopy(ct, 0, blob, nonce.Length, ct.Length);
        Buffer.BlockCopy(tag, 0, blob, nonce.Length + ct.Length, tag.Length);
        var path = RuntimePaths.ProtectedKeyFallbackFile;
        File.WriteAllBytes(path, blob);
        try
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Uses the Linux machine-id or else the machine name, joined with the user name by NUL
    /// separators. If either changes, the derived key no longer unwraps the file.
    /// </summary>
    internal static byte[] LegacyWrapKey()
    {
        var machine = OperatingSystem.IsLinux() && File.Exists("/etc/machine-id")
            ? File.ReadAllText("/etc/machine-id").Trim()
            : Environment.MachineName;
        var material = machine + "\0" + Environment.UserName + "\0SentinelLogBook.MasterKey";
        return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
    }

    /// <summary>Prefer LoadCredentialEncrypted material when present; still bound to user + service label.</summary>
    internal static byte[] PreferredWrapKey()
    {
        // With no systemd credential this equals the legacy key, so the rewrap in
        // TryLoadProtectedFile produces an equivalent file.
        if (!TryReadSystemdCredential(out var systemdSecret))
            return LegacyWrapKey();
        // The credential bytes take the place of the machine identifier; the user and label tail
        // is the same as in LegacyWrapKey.
        var tail = System.Text.Encoding.UTF8.GetBytes("\0" + Environment.UserName + "\0SentinelLogBook.MasterKey");
        var material = new byte[systemdSecret.Length + tail.Length];
        Buffer.BlockCopy(systemdSecret, 0, material, 0, systemdSecret.Length);
        Buffer.BlockCopy(tail, 0, material, systemdSecret.Length, tail.Length);
        return SHA256.HashData(material);
    }

    /// <summary>
    /// Requires CREDENTIALS_DIRECTORY to be set. A missing or empty file counts as absent, and
    /// errors give false.
    /// </summary>
    static bool TryReadSystemdCredential(out byte[] secret)
    {
        secret = Array.Empty<byte>();
        try
        {
            var dir = Environment.GetEnvironmentVariable("CREDENTIALS_DIRECTORY");
            if (string.IsNullOrWhiteSpace(dir))
                return false;
            var path = Path.Combine(dir, SystemdCredentialId);
            if (!File.Exists(path))
                return false;
            secret = File.ReadAllBytes(path);
            return secret.Length > 0;
        }
        catch (Exception)
        {
            secret = Array.Empty<byte>();
            return false;
        }
    }

    static string ToPayload(byte[] key) => Convert.ToBase64String(key);

    /// <summary>
    /// Text that is not base64 is taken as its UTF-8 bytes. Either result is cut to 32 bytes.
    /// </summary>
    static byte[] FromPayload(string text)
    {
        try
        {
            var decoded = Convert.FromBase64String(text);
            return decoded.Length >= 32 ? decoded[..32] : decoded;
        }
        catch (FormatException)
        {
            var utf8 = System.Text.Encoding.UTF8.GetBytes(text);
            return utf8.Length >= 32 ? utf8[..32] : utf8;
        }
    }

    /// <summary>
    /// Only IOException is swallowed, so an access-denied error still propagates.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// P/Invoke declarations for the advapi32 credential functions, with the generic type and
    /// persistence constants.
    /// </summary>
    static class Native
    {
        public const uint CredTypeGeneric = 1;
        public const uint CredPersistLocalMachine = 2;
        public const uint CredPersistEnterprise = 3;

        [System.Runtime.InteropServices.DllImport("advapi32", EntryPoint = "CredReadW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern bool CredRead(string target, uint type, uint flags, out nint credential);

        [System.Runtime.InteropServices.DllImport("advapi32", EntryPoint = "CredWriteW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [System.Runtime.InteropServices.DllImport("advapi32", EntryPoint = "CredFree", SetLastError = true)]
        public static extern bool CredFree(nint buffer);

        /// <summary>
        /// Fields must stay in the native CREDENTIALW order. LastWritten stands in for the 8-byte
        /// FILETIME.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public uint CredentialBlobSize;
            public nint CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public nint Attributes;
            public string TargetAlias;
            public string UserName;
        }
    }
}
