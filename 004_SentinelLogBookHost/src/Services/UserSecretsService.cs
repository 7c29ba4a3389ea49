using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Lotw;
using SentinelLogBook.Core.Security;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Self-service access to the calling user's own secrets. Every method works on the principal's stored row/settings
/// only, so the service is structurally unable to touch any other user's material: a missing or foreign row
/// reads/answers exactly like an absent one.
/// </summary>
public sealed class UserSecretsService
{
    private readonly AccountDbContext db;

    public UserSecretsService(AccountDbContext db) => this.db = db;

    /// <summary>
    /// Stores one TQSL <c>.p12</c> for the user with metadata mapped from the certificate this station actually uses:
    /// the operating callsign and DXCC come from the cert's <c>TQSL.ICP</c> extension (the authoritative source), falling
    /// back to the callsign <c>"unknown"</c> and <c>null</c> DXCC when the extension is absent or unparseable. An
    /// empty upload, an unreadable or password-protected file, or a file with no certificate is rejected.
    /// </summary>
    public async Task<AccountUserCertificateInfo> UploadCertificateAsync(Guid userId, byte[] p12Bytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(p12Bytes);
        if (p12Bytes.Length == 0) throw new InvalidOperationException("empty certificate file");

        var certs = new X509Certificate2Collection();
        try
        {
            // No password is passed, so a protected file fails to import and is reported as
            // password-protected; EphemeralKeySet keeps any private key out of the machine key
            // store.
            certs.Import(p12Bytes, null, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            throw new InvalidOperationException("password-protected certificates are not supported — export an unprotected .p12 from TQSL", ex);
        }
        if (certs.Count == 0) throw new InvalidOperationException("no certificate found in the uploaded .p12 file");
        try
        {
            // Prefers the first certificate carrying a private key for the validity dates; with
            // none, the first certificate in the file is used.
            var cert = certs.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey) ?? certs[0];

            // Preferred: the certificate's own TQSL.ICP operating-callsign/DXCC. "unknown"/null-DXCC is only a
            // fallback for a cert without it.
            var callsign = "unknown";
            int? dxcc = null;
            try
            {
                // The TQSL parse reads the original bytes independently of the collection above,
                // so a failure here cannot affect the dates already taken from cert.
                using var lotw = LotwCertificate.LoadFromP12(p12Bytes);
                if (!string.IsNullOrWhiteSpace(lotw.SubjectCallsign)) callsign = lotw.SubjectCallsign!;
                dxcc = lotw.Dxcc;
            }
            catch (Exception) { /* no parseable TQSL.ICP: keep the "unknown" callsign + null DXCC */ }

            var row = new AccountUserCertificate
            {
                UserId = userId,
                Callsign = callsign,
                Dxcc = dxcc,
                ValidFrom = new DateTimeOffset(cert.NotBefore),
                ValidTo = new DateTimeOffset(cert.NotAfter),
                Sealed = LocalCrypto.EncryptText(Convert.ToBase64String(p12Bytes)),
            };
            db.Set<AccountUserCertificate>().Add(row);
            await db.SaveChangesAsync(ct);
            return ToInfo(row);
        }
        finally
        {
            // Every imported certificate is disposed, including those not chosen above, whether or
            // not the save succeeds.
            foreach (var c in certs.Cast<X509Certificate2>()) c.Dispose();
        }
    }

    /// <summary>
    /// Returns the decrypted original <c>.p12</c> bytes for one of the user's OWN certificates, or <c>null</c> when it
    /// doesn't exist or isn't theirs — a foreign certificate id reads exactly like a missing one, so a caller cannot
    /// enumerate another user's certificates by id.
    /// </summary>
    public async Task<byte[]?> DecryptCertificateAsync(Guid userId, Guid certificateId, CancellationToken ct)
    {
        // The lookup is by id only; ownership is checked after, so a foreign row and a missing row
        // give the same null.
        var row = await db.Set<AccountUserCertificate>().FirstOrDefaultAsync(c => c.Id == certificateId, ct);
        if (row is null || row.UserId != userId) return null;
        return Convert.FromBase64String(LocalCrypto.DecryptText(row.Sealed));
    }

    /// <summary>The user's certificates, newest-uploaded first, as non-sensitive metadata.</summary>
    public async Task<IReadOnlyList<AccountUserCertificateInfo>> ListCertificatesAsync(Guid userId, CancellationToken ct)
    {
        var rows = await db.Set<AccountUserCertificate>().Where(c => c.UserId == userId).ToListAsync(ct);
        // Ordering is done in memory after loading the user's rows.
        return rows.OrderByDescending(c => c.CreatedAt).Select(ToInfo).ToArray();
    }

    /// <summary>Deletes one of the user's own certificates; a foreign/missing id is treated as not found.</summary>
    public async Task DeleteCertificateAsync(Guid userId, Guid certificateId, CancellationToken ct)
    {
        // Missing and foreign ids throw the same message, so the caller cannot tell them apart.
        var row = await db.Set<AccountUserCertificate>().FirstOrDefaultAsync(c => c.Id == certificateId, ct)
            ?? throw new InvalidOperationException("certificate not found");
        if (row.UserId != userId) throw new InvalidOperationException("certificate not found");
        db.Set<AccountUserCertificate>().Remove(row);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Replaces the user's settings wholesale (whole document: api keys, send policy, station profile, appearance).</summary>
    public async Task PutSettingsAsync(Guid userId, UserPlatformSettings settings, CancellationToken ct)
    {
        // The whole document is serialized and sealed before the lookup, so the stored JSON always
        // fully replaces the previous one.
        var sealedJson = LocalCrypto.EncryptText(JsonSerializer.Serialize(settings));
        var row = await db.Set<AccountUserSettings>().FirstOrDefaultAsync(s => s.UserId == userId, ct);
        if (row is null)
        {
            row = new AccountUserSettings { UserId = userId, SealedJson = sealedJson };
            db.Set<AccountUserSettings>().Add(row);
        }
        else
        {
            row.SealedJson = sealedJson;
            // UpdatedAt is set only on replacement; a new row's timestamp is left to the entity's
            // defaults.
            row.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Returns the user's settings document, or <c>null</c> when none has been saved.</summary>
    public async Task<UserPlatformSettings?> GetSettingsAsync(Guid userId, CancellationToken ct)
    {
        var row = await db.Set<AccountUserSettings>().AsNoTracking().FirstOrDefaultAsync(s => s.UserId == userId, ct);
        return row is null ? null : JsonSerializer.Deserialize<UserPlatformSettings>(LocalCrypto.DecryptText(row.SealedJson));
    }

    // ------------------------------------------------------------------ portable bundle: migrate between installs

    /// <summary>
    /// Snapshots the user's complete logging-secret set — the settings document plus every uploaded TQSL <c>.p12</c>,
    /// decrypted — for export to a migrated/reinstalled host. Certificates are ordered by id and named
    /// <c>{id}.p12</c>.
    /// </summary>
    public async Task<PortableUserSecrets> ExportPortableAsync(Guid userId, CancellationToken ct)
    {
        var settings = await GetSettingsAsync(userId, ct);
        var rows = await db.Set<AccountUserCertificate>().AsNoTracking()
            .Where(c => c.UserId == userId).OrderBy(c => c.Id).ToListAsync(ct);
        var certs = new List<PortableUserCertificate>(rows.Count);
        foreach (var c in rows)
        {
            var p12 = Convert.FromBase64String(LocalCrypto.DecryptText(c.Sealed));
            // The "N" format writes the id as 32 hex digits without hyphens, giving names like
            // 0123…ef.p12.
            certs.Add(new PortableUserCertificate($"{c.Id:N}.p12", p12));
        }
        return new PortableUserSecrets(settings, certs);
    }

    /// <summary>
    /// Restores a bundle produced by <see cref="ExportPortableAsync"/> onto this user: adopts the settings document (when
    /// present) and replaces the certificate set (existing ones are removed first, each bundle entry re-sealed under this
    /// host's key and re-validated through the normal upload path).
    /// </summary>
    public async Task ImportPortableAsync(Guid userId, PortableUserSecrets portable, CancellationToken ct)
    {
        // A null Settings leaves any stored settings document unchanged rather than clearing it.
        if (portable.Settings is not null)
            await PutSettingsAsync(userId, portable.Settings, ct);

        // Existing certificates are removed and saved before any bundle entry is uploaded, so a
        // failing upload partway through leaves the user with only the entries already
        // re-uploaded, not the old set.
        var existing = await db.Set<AccountUserCertificate>().Where(c => c.UserId == userId).ToListAsync(ct);
        if (existing.Count > 0)
        {
            db.RemoveRange(existing);
            await db.SaveChangesAsync(ct);
        }

        // Each entry goes through UploadCertificateAsync, so it gets a fresh id, fresh metadata
        // from its own TQSL.ICP and a seal under this host's key; the bundle's FileName is not
        // used here.
        foreach (var c in portable.Certificates)
            await UploadCertificateAsync(userId, c.P12Bytes, ct);
    }

    private static AccountUserCertificateInfo ToInfo(AccountUserCertificate c) =>
        new(c.Id, c.Callsign, c.Dxcc, c.ValidFrom, c.ValidTo, c.CreatedAt);
}

/// <summary>
/// In-process coordination for user sends. A send holds the gate for its duration; other callers can wait on it and
/// proceed only once all user sends are released.
/// </summary>
public sealed class UserSendGate
{
    private int _active;

    /// <summary>True while at least one user send holds the gate.</summary>
    public bool Active => Volatile.Read(ref _active) > 0;

    /// <summary>Enters a send (incrementing the active count) until the returned scope is disposed.</summary>
    public IDisposable Enter()
    {
        // The count, not a flag, allows several concurrent sends; the gate stays active until
        // every holder has disposed.
        Interlocked.Increment(ref _active);
        return new Hold(this);
    }

    /// <summary>
    /// Waits, polling every 200 ms, until no user send is in flight. Returns immediately when idle.
    /// </summary>
    public async Task WaitAsync(CancellationToken ct)
    {
        // Cancellation surfaces as an exception from Task.Delay; a send that enters right after
        // this check returns is not waited for.
        while (Active)
            await Task.Delay(TimeSpan.FromMilliseconds(200), ct).ConfigureAwait(false);
    }

    private sealed class Hold : IDisposable
    {
        private readonly UserSendGate gate;
        public Hold(UserSendGate gate) => this.gate = gate;
        /// <summary>
        /// Disposing the same Hold twice decrements twice, so each scope must be disposed exactly
        /// once.
        /// </summary>
        public void Dispose() => Interlocked.Decrement(ref gate._active);
    }
}
