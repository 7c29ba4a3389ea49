using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SentinelLogBook.Core.Lotw;

/// <summary>
/// A LoTW (Logbook of The World) callsign certificate: the X.509 certificate plus its private key,
/// which TQSL exports as a password-protected PKCS#12.
///
/// One certificate covers one callsign and may be restricted to one DXCC entity (when its
/// <c>1.3.6.1.4.1.12348.1.4</c> extension is set).
/// </summary>
public sealed class LotwCertificate : IDisposable
{
    public const string ArrlOidArc = "1.3.6.1.4.1.12348.1";

    /// <summary>The callsign the certificate was issued to.</summary>
    public const string OidCallsign = "1.3.6.1.4.1.12348.1.1";
    /// <summary>Earliest QSO date (UTC) the certificate may sign.</summary>
    public const string OidQsoNotBefore = "1.3.6.1.4.1.12348.1.2";
    /// <summary>Latest QSO date (UTC) the certificate may sign.</summary>
    public const string OidQsoNotAfter = "1.3.6.1.4.1.12348.1.3";
    /// <summary>DXCC entity the certificate may sign for.</summary>
    public const string OidDxccEntity = "1.3.6.1.4.1.12348.1.4";

    /// <summary>
    /// Owned by this instance and disposed with it; after Dispose, signing throws.
    /// </summary>
    private readonly RSA? _privateKey;
    private bool _disposed;

    private LotwCertificate(X509Certificate2 certificate, RSA privateKey)
    {
        Certificate = certificate;
        _privateKey = privateKey;
        PemBody = BuildPemBody(certificate);
        // The callsign extension is preferred. The subject DN is consulted only when that
        // extension is missing or unreadable.
        SubjectCallsign = ReadStringExtension(certificate, OidCallsign) ?? ReadSubjectCallsign(certificate);
        Dxcc = ReadIntExtension(certificate, OidDxccEntity);
        QsoNotBefore = ReadDateExtension(certificate, OidQsoNotBefore);
        QsoNotAfter = ReadDateExtension(certificate, OidQsoNotAfter);
    }

    public X509Certificate2 Certificate { get; }
    /// <summary>Base64 DER body only, wrapped at 64 characters per line.</summary>
    public string PemBody { get; }
    public string Subject => Certificate.Subject;
    public string SerialNumberHex => (Certificate.SerialNumber ?? string.Empty).ToLowerInvariant();
    public DateTimeOffset NotAfter => new(Certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
    public DateTimeOffset NotBefore => new(Certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero);
    public string? SubjectCallsign { get; }
    /// <summary>null = not pinned to any entity (covers every DXCC entity).</summary>
    public int? Dxcc { get; }
    public DateTimeOffset? QsoNotBefore { get; }
    public DateTimeOffset? QsoNotAfter { get; }

    /// <summary>Load from the PKCS#12 TQSL exports for "Save Callsign Certificate".</summary>
    public static LotwCertificate LoadFromP12(byte[] p12Bytes) => LoadFromP12(p12Bytes, null);

    public static LotwCertificate LoadFromP12(byte[] p12Bytes, string? password)
    {
        ArgumentNullException.ThrowIfNull(p12Bytes);
        if (p12Bytes.Length == 0)
            throw new LoadException("The LoTW certificate file is empty.");

        // A null password is imported as an empty string.
        var collection = ImportCollection(p12Bytes, password ?? string.Empty);

        X509Certificate2? withKey = null;
        foreach (var candidate in collection)
        {
            // When several certificates have keys, the last one carrying the callsign extension
            // wins. Otherwise the first one with a key is kept.
            if (!candidate.HasPrivateKey) continue;
            // Prefer the callsign certificate over any other certificate bundled in the same .p12.
            if (withKey is null || ReadStringExtension(candidate, OidCallsign) is not null)
                withKey = candidate;
        }
        if (withKey is null)
            throw new LoadException("The .p12 contains no certificate with a private key. Export the callsign certificate from TQSL again (File → Save Callsign Certificate), including the private key.");

        // This is checked before the other certificates are disposed, so a failure here leaves the
        // whole collection undisposed.
        var rsa = withKey.GetRSAPrivateKey()
                  ?? throw new LoadException("The LoTW certificate's private key is not RSA; LoTW only accepts RSA keys.");

        // Certificates other than the one we keep are disposable.
        foreach (var c in collection)
            if (!ReferenceEquals(c, withKey)) c.Dispose();

        // The returned instance takes ownership of both the certificate and the RSA key object.
        return new LotwCertificate(withKey, rsa);
    }

    private static X509Certificate2Collection ImportCollection(byte[] p12Bytes, string password)
    {
        // Flags choose where the private key is kept while imported. Ephemeral never writes the key
        // to the Windows certificate store and is the right default here; plain exportable is the
        // fallback for platforms/providers that reject the ephemeral flag.
        var flagSets = new[]
        {
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet,
            X509KeyStorageFlags.Exportable,
        };
        // Holds the error from the last attempt, so the thrown LoadException reports why the final
        // flag set failed.
        Exception? last = null;
        foreach (var flags in flagSets)
        {
            try
            {
                var col = new X509Certificate2Collection();
                col.Import(p12Bytes, password, flags);
                // An import that succeeds but yields zero certificates moves on to the next flag
                // set instead of returning an empty collection.
                if (col.Count > 0) return col;
                last = new LoadException("The .p12 contains no certificates.");
            }
            catch (PlatformNotSupportedException ex) { last = ex; }
            catch (CryptographicException ex) { last = ex; }
        }
        throw new LoadException("Could not read the LoTW certificate. Confirm it is the .p12 exported from TQSL and that the password (if any) is correct.", last);
    }

    /// <summary>
    /// Sign data the way LoTW expects: RSA-SHA1 (PKCS#1 v1.5) over exactly the given bytes.
    /// </summary>
    public byte[] SignSha1(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The span is copied to an array for the SignData overload, so the caller's buffer is not
        // retained.
        return _privateKey!.SignData(data.ToArray(), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Verify an RSA-SHA1 signature against the certificate's public key.</summary>
    public bool VerifySha1(ReadOnlySpan<byte> data, byte[] signature)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var rsa = Certificate.GetRSAPublicKey();
        if (rsa is null) return false;
        // A malformed signature returns false rather than throwing.
        try { return rsa.VerifyData(data.ToArray(), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>True when the certificate may sign for the given DXCC entity (or isn't restricted at all).</summary>
    public bool MatchesDxcc(int stationDxcc) => Dxcc is null || Dxcc.Value == stationDxcc;

    /// <summary>
    /// True when the QSO falls inside the certificate's QSO date window (the end date counts as a whole day).
    /// </summary>
    public bool CoversQsoDate(DateTimeOffset qsoUtc)
    {
        var utc = qsoUtc.ToUniversalTime();
        if (QsoNotBefore is { } start && utc < start) return false;
        // The end date is stored as midnight, so an end of 2020-12-31 accepts QSOs up to
        // 23:59:59.9999999 that day. A missing bound leaves that side open.
        if (QsoNotAfter is { } end && utc > end.AddDays(1).AddTicks(-1)) return false;
        return true;
    }

    private static string BuildPemBody(X509Certificate2 certificate)
    {
        var base64 = Convert.ToBase64String(certificate.RawData);
        var lines = new List<string>(base64.Length / 64 + 1);
        // Each line holds 64 characters and only the last may be shorter. The lines are joined
        // with '\n' and carry no BEGIN or END markers.
        for (int i = 0; i < base64.Length; i += 64)
            lines.Add(base64.Substring(i, Math.Min(64, base64.Length - i)));
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Pull a callsign out of the certificate subject when there is no extension to read it from:
    /// the subject DN component whose key ends with the callsign OID.
    /// </summary>
    private static string? ReadSubjectCallsign(X509Certificate2 certificate)
    {
        // A plain comma split is used, so a quoted subject value that contains a comma is cut at
        // that comma.
        foreach (var part in certificate.Subject.Split(','))
        {
            var trimmed = part.Trim();
            var eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;
            var key = trimmed[..eq].Trim();
            // The match is on the key's suffix, so an "OID.1.3.6.1.4.1.12348.1.1" style key is
            // found as well.
            if (!key.EndsWith(OidCallsign, StringComparison.Ordinal)) continue;
            var value = trimmed[(eq + 1)..].Trim().Trim('"');
            if (value.Length > 0) return value.ToUpperInvariant();
        }
        return null;
    }

    private static string? ReadStringExtension(X509Certificate2 certificate, string oid)
    {
        var raw = FindExtension(certificate, oid);
        if (raw is null) return null;

        // The extension value is DER, so decode it as ASN.1 first.
        try
        {
            // BER is lenient enough to accept DER.
            var reader = new AsnReader(raw, AsnEncodingRules.BER);
            string? value = reader.PeekTag().TagValue switch
            {
                (int)UniversalTagNumber.PrintableString => reader.ReadCharacterString(UniversalTagNumber.PrintableString),
                (int)UniversalTagNumber.IA5String => reader.ReadCharacterString(UniversalTagNumber.IA5String),
                (int)UniversalTagNumber.UTF8String => reader.ReadCharacterString(UniversalTagNumber.UTF8String),
                (int)UniversalTagNumber.OctetString => Encoding.ASCII.GetString(reader.ReadOctetString()),
                _ => null,
            };
            // A decoded value that is blank falls through to the raw-bytes check below.
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        catch (AsnContentException)
        {
            // Not valid DER; fall through to the raw content below.
        }

        // Last resort: accept the raw content only when every byte is printable ASCII.
        if (!IsPrintableAscii(raw)) return null;
        // Reached only for a non-empty all-printable value, so the result is never null here.
        return Encoding.ASCII.GetString(raw).Trim();
    }

    private static int? ReadIntExtension(X509Certificate2 certificate, string oid)
    {
        var raw = FindExtension(certificate, oid);
        if (raw is null) return null;

        // Decode as an ASN.1 INTEGER first.
        try
        {
            var reader = new AsnReader(raw, AsnEncodingRules.BER);
            // TryReadInt32 returns false for integers that do not fit in 32 bits; the string
            // fallback below then handles them.
            if (reader.PeekTag().TagValue == (int)UniversalTagNumber.Integer
                && reader.TryReadInt32(out var value))
                return value;
        }
        catch (AsnContentException) { }

        // Otherwise fall back to the value read as a string; when that isn't a number, treat it as absent.
        return int.TryParse(ReadStringExtension(certificate, oid), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
    }

    private static DateTimeOffset? ReadDateExtension(X509Certificate2 certificate, string oid)
    {
        // Only the compact and dashed forms below are accepted; any other text makes the bound
        // null, which leaves that side of the window open.
        var raw = ReadStringExtension(certificate, oid);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Dates are read as UTC, in either compact or dashed form.
        foreach (var fmt in new[] { "yyyyMMdd", "yyyy-MM-dd" })
            if (DateTime.TryParseExact(raw, fmt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                return new DateTimeOffset(dt, TimeSpan.Zero);
        return null;
    }

    private static byte[]? FindExtension(X509Certificate2 certificate, string oid)
    {
        // The first extension with a matching OID wins.
        foreach (var extension in certificate.Extensions)
            if (string.Equals(extension.Oid?.Value, oid, StringComparison.Ordinal))
                return extension.RawData;
        return null;
    }

    private static bool IsPrintableAscii(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return false;
        foreach (var b in data)
            if (b < 0x20 || b > 0x7E) return false;
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so that a repeated Dispose is a no-op.
        _disposed = true;
        _privateKey?.Dispose();
        Certificate.Dispose();
    }

    public sealed class LoadException : InvalidOperationException
    {
        public LoadException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
