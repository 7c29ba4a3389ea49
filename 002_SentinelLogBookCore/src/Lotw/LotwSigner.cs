using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace SentinelLogBook.Core.Lotw
{
    /// <summary>
    /// Knobs for <see cref="LotwSigner.Sign"/>. By default the file carries the ident text in the
    /// <c>TQSL_IDENT</c> header and a <c>SIGNDATA</c> field beside every contact's signature,
    /// and every signature is verified locally right after it is produced.
    /// </summary>
    public sealed record LotwSignerOptions
    {
        /// <summary>
        /// The wording written into the TQSL_IDENT header.
        /// </summary>
        public string TqslIdent { get; init; } = "TQSL V2.8.2 Lib: V2.6 Config: V11.34 AllowDupes: false";

        /// <summary>
        /// Emit a <c>SIGNDATA</c> field next to each contact's signature.
        /// </summary>
        public bool EmitSignData { get; init; } = true;

        /// <summary>
        /// Verify each signature against our own certificate right after signing and refuse a
        /// broken file outright.
        /// </summary>
        public bool SelfVerify { get; init; } = true;
    }

    /// <summary>
    /// Builds a signed LoTW upload file out of QSOs that were already logged. A QSO that cannot
    /// be signed and checked completely stops the whole batch instead of going out without a
    /// signature.
    /// </summary>
    public static class LotwSigner
    {
        /// <summary>
        /// The sign-string specification identifier, written in uppercase.
        /// </summary>
        public const string SignatureSpecification = "SIGN_LOTW_V2.0";

        /// <summary>The default wording of the TQSL_IDENT header.</summary>
        public const string DefaultTqslIdent = "TQSL V2.8.2 Lib: V2.6 Config: V11.34 AllowDupes: false";

        /// <summary>
        /// The master station-location fields, in their fixed sign-string order.
        /// </summary>
        public static readonly IReadOnlyList<string> StationSignSpecFields =
        [
            "AU_STATE",
            "CA_PROVINCE",
            "CA_US_PARK",
            "CN_PROVINCE",
            "CQZ",
            "DX_US_PARK",
            "FI_KUNTA",
            "GRIDSQUARE",
            "IOTA",
            "ITUZ",
            "JA_CITY_GUN_KU",
            "JA_PREFECTURE",
            "RU_OBLAST",
            "US_COUNTY",
            "US_PARK",
            "US_STATE",
        ];

        /// <summary>
        /// The slave contact-block fields, in their fixed sign-string order.
        /// </summary>
        public static readonly IReadOnlyList<string> ContactSignSpecFields =
        [
            "BAND",
            "BAND_RX",
            "CALL",
            "FREQ",
            "FREQ_RX",
            "MODE",
            "PROP_MODE",
            "QSO_DATE",
            "QSO_TIME",
            "SAT_NAME",
        ];

        /// <summary>
        /// GABBI's string alphabet. <c>&lt;FIELD:ByteCnt&gt;</c> headers carry the length in
        /// bytes of the UTF-8 representation, so the file is encoded once, here, and every
        /// prefix is counted against those same bytes.
        /// </summary>
        private static readonly UTF8Encoding GabbiEncoding = new(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Builds the canonical sign data for one contact. Pure and deterministic, so it is
        /// unit-testable without a certificate. Empty fields are omitted entirely - they
        /// contribute no characters, rather than appearing as labels with no value.
        /// </summary>
        public static string BuildSignData(LotwStationLocation station, LotwQso qso)
        {
            ArgumentNullException.ThrowIfNull(station);
            ArgumentNullException.ThrowIfNull(qso);

            // Values in sign-spec field order. A missing value is an empty field and
            // contributes nothing; each value is whitespace-trimmed.
            var sb = new StringBuilder();
            // The order follows StationSignSpecFields and then ContactSignSpecFields, alphabetical
            // by field name, not the order in which the records write them. Reordering changes
            // every signature.
            Append(sb, station.AuState);
            Append(sb, station.CaProvince);
            Append(sb, station.CaUsPark);
            Append(sb, station.CnProvince);
            Append(sb, FormatInt(station.Cqz));
            Append(sb, station.DxUsPark);
            Append(sb, station.FiKunta);
            Append(sb, station.Gridsquare);
            Append(sb, station.Iota);
            Append(sb, FormatInt(station.Ituz));
            Append(sb, station.JaCityGunKu);
            Append(sb, station.JaPrefecture);
            Append(sb, station.RuOblast);
            Append(sb, station.UsCounty);
            Append(sb, station.UsPark);
            Append(sb, station.UsState);
            Append(sb, qso.Band);
            Append(sb, qso.BandRx);
            Append(sb, NormalizeCallsign(qso.Call));
            // A frequency of 14.074 MHz contributes "14.074"; zero, negative or non-finite values
            // contribute nothing.
            Append(sb, FormatFreqMhz(qso.FreqMhz));
            Append(sb, FormatFreqMhz(qso.FreqRxMhz));
            Append(sb, qso.Mode);
            Append(sb, qso.PropMode);
            Append(sb, FormatQsoDate(qso.QsoTimeUtc));
            Append(sb, FormatQsoTime(qso.QsoTimeUtc));
            Append(sb, qso.SatName);

            // Uppercase as a whole, keeping the bytes identical whatever case the log
            // happens to hold.
            return sb.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Signs a batch of QSOs for one station location and one callsign certificate,
        /// producing the .tq8 bytes to upload.
        /// </summary>
        public static LotwSignedLog Sign(
            LotwCertificate certificate,
            LotwStationLocation station,
            IEnumerable<LotwQso> qsos,
            LotwSignerOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(certificate);
            ArgumentNullException.ThrowIfNull(station);
            ArgumentNullException.ThrowIfNull(qsos);

            if (string.IsNullOrWhiteSpace(station.Callsign))
                throw new ArgumentException("The Station Location has no callsign.", nameof(station));

            if (station.Dxcc <= 0)
                throw new ArgumentException("The Station Location has no DXCC entity.", nameof(station));

            // Materialised once so the batch is enumerated a single time and Count is known before
            // any output is built.
            var batch = qsos as IReadOnlyList<LotwQso> ?? qsos.ToList();
            if (batch.Count == 0)
                throw new ArgumentException("At least one QSO is required.", nameof(qsos));

            var opts = options ?? new LotwSignerOptions();
            var signed = new List<LotwSignedQso>(batch.Count);

            var gabbi = new StringBuilder();
            // The ident header is followed by a blank line before the first record.
            AppendLengthPrefixed(gabbi, "TQSL_IDENT", opts.TqslIdent);
            gabbi.Append('\n');
            gabbi.Append('\n');
            AppendCertRecord(gabbi, certificate);
            AppendStationRecord(gabbi, station);

            // The first invalid QSO throws, so no partial file is returned for the batch.
            foreach (var qso in batch)
                signed.Add(AppendContactRecord(gabbi, certificate, station, qso, opts));

            var text = gabbi.ToString();
            return new LotwSignedLog(text, Compress(text), signed);
        }

        /// <summary>gzip of the GABBI text - the on-disk form of a .tq8.</summary>
        public static byte[] Compress(string gabbi)
        {
            ArgumentNullException.ThrowIfNull(gabbi);

            // Bytes come from the same BOM-less encoding that sized every length prefix, so the
            // counts in the file stay true after compression.
            var raw = GabbiEncoding.GetBytes(gabbi);
            using var output = new MemoryStream();
            // leaveOpen keeps output alive after the gzip stream is disposed, and disposing it
            // first flushes the gzip trailer before ToArray reads the bytes.
            using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
                gzip.Write(raw, 0, raw.Length);
            return output.ToArray();
        }

        /// <summary>
        /// Decompresses a .tq8 back to GABBI text. Throws the underlying gzip exception on a
        /// non-gzip input.
        /// </summary>
        public static string Decompress(byte[] tq8)
        {
            ArgumentNullException.ThrowIfNull(tq8);

            using var input = new MemoryStream(tq8, writable: false);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            // Decoding with GabbiEncoding mirrors Compress, so a round trip returns the same text.
            using var reader = new StreamReader(gzip, GabbiEncoding);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// LoTW date form, converted to the UTC wall-clock date.
        /// </summary>
        public static string FormatQsoDate(DateTimeOffset utc)
            => utc.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// UTC wall-clock time with a literal Z; 14:05:09 at +02:00 becomes "12:05:09Z".
        /// </summary>
        public static string FormatQsoTime(DateTimeOffset utc)
            => utc.ToUniversalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z";

        /// <summary>
        /// Plain decimal megahertz, trimmed: "14.074000" becomes "14.074". null for
        /// non-positive or non-finite frequencies, which the caller renders as an empty
        /// field.
        /// </summary>
        public static string? FormatFreqMhz(double? freqMhz)
        {
            // Null, zero, negative, NaN and infinities all yield null, so the field is left out of
            // both the record and the sign data.
            if (freqMhz is not > 0 || double.IsNaN(freqMhz.Value) || double.IsInfinity(freqMhz.Value))
                return null;

            // Six decimals fixes the precision at 1 Hz in MHz units; 7.0 renders "7.000000" and
            // trims to "7".
            var text = freqMhz.Value.ToString("0.000000", CultureInfo.InvariantCulture);

            // Trailing zeros, and then a bare decimal point, are trimmed.
            return text.Contains('.', StringComparison.Ordinal) ? text.TrimEnd('0').TrimEnd('.') : text;
        }

        private static string? FormatInt(int? value)
            => value?.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Appends one sign-string element - the field's value, whitespace-trimmed - and
        /// nothing at all when it is empty.
        /// </summary>
        private static void Append(StringBuilder sb, string? value)
        {
            // Whitespace-only values count as empty, just like null.
            if (string.IsNullOrWhiteSpace(value))
                return;

            sb.Append(value.Trim());
        }

        private static void AppendCertRecord(StringBuilder sb, LotwCertificate certificate)
        {
            sb.Append("<Rec_Type:5>tCERT\n");
            sb.Append("<CERT_UID:1>1\n");

            // The PEM body followed by a newline; the length counts that newline too.
            var pem = certificate.PemBody;
            // The header length is pem.Length + 1, a count of UTF-16 chars rather than UTF-8
            // bytes, so it matches only while the PEM body is plain ASCII; the +1 is the trailing
            // newline written after it.
            sb.Append("<CERTIFICATE:").Append(pem.Length + 1).Append('>').Append(pem).Append('\n');

            sb.Append("\n<eor>\n\n");
        }

        private static void AppendStationRecord(StringBuilder sb, LotwStationLocation station)
        {
            sb.Append("<Rec_Type:8>tSTATION\n");
            sb.Append("<STATION_UID:1>1\n");
            sb.Append("<CERT_UID:1>1\n");

            // CALL and DXCC are the required master fields; everything else is emitted only
            // when set.
            AppendLengthPrefixed(sb, "CALL", NormalizeCallsign(station.Callsign));
            // Dxcc is already checked to be positive by Sign, so this field is never zero here.
            AppendLengthPrefixed(sb, "DXCC", station.Dxcc.ToString(CultureInfo.InvariantCulture));

            AppendOptional(sb, "GRIDSQUARE", station.Gridsquare);
            AppendOptional(sb, "ITUZ", FormatInt(station.Ituz));
            AppendOptional(sb, "CQZ", FormatInt(station.Cqz));
            AppendOptional(sb, "IOTA", station.Iota);
            AppendOptional(sb, "US_STATE", station.UsState);
            AppendOptional(sb, "US_COUNTY", station.UsCounty);
            AppendOptional(sb, "CA_PROVINCE", station.CaProvince);
            AppendOptional(sb, "RU_OBLAST", station.RuOblast);
            AppendOptional(sb, "CN_PROVINCE", station.CnProvince);
            AppendOptional(sb, "AU_STATE", station.AuState);
            AppendOptional(sb, "JA_PREFECTURE", station.JaPrefecture);
            AppendOptional(sb, "JA_CITY_GUN_KU", station.JaCityGunKu);
            AppendOptional(sb, "FI_KUNTA", station.FiKunta);
            AppendOptional(sb, "US_PARK", station.UsPark);
            AppendOptional(sb, "CA_US_PARK", station.CaUsPark);
            AppendOptional(sb, "DX_US_PARK", station.DxUsPark);

            sb.Append("<eor>\n\n");
        }

        private static LotwSignedQso AppendContactRecord(
            StringBuilder sb, LotwCertificate certificate, LotwStationLocation station,
            LotwQso qso, LotwSignerOptions options)
        {
            // The signature must not go out on a contact missing CALL, BAND or MODE, so these fail
            // the whole batch before anything for this QSO is written.
            if (string.IsNullOrWhiteSpace(qso.Call))
                throw new ArgumentException("A QSO has no callsign.", nameof(qso));

            if (string.IsNullOrWhiteSpace(qso.Band))
                throw new ArgumentException($"QSO with {qso.Call} has no band.", nameof(qso));

            if (string.IsNullOrWhiteSpace(qso.Mode))
                throw new ArgumentException($"QSO with {qso.Call} has no mode.", nameof(qso));

            sb.Append("<Rec_Type:8>tCONTACT\n");
            sb.Append("<STATION_UID:1>1\n");
            AppendLengthPrefixed(sb, "CALL", NormalizeCallsign(qso.Call));
            // The null-forgiving operator holds because Band and Mode were checked for blank input
            // above.
            AppendLengthPrefixed(sb, "BAND", Upper(qso.Band)!);
            AppendLengthPrefixed(sb, "MODE", Upper(qso.Mode)!);
            AppendOptional(sb, "FREQ", FormatFreqMhz(qso.FreqMhz));
            AppendOptional(sb, "FREQ_RX", FormatFreqMhz(qso.FreqRxMhz));
            AppendOptional(sb, "PROP_MODE", Upper(qso.PropMode));
            AppendOptional(sb, "SAT_NAME", Upper(qso.SatName));
            AppendOptional(sb, "BAND_RX", Upper(qso.BandRx));
            AppendLengthPrefixed(sb, "QSO_DATE", FormatQsoDate(qso.QsoTimeUtc));
            AppendLengthPrefixed(sb, "QSO_TIME", FormatQsoTime(qso.QsoTimeUtc));

            // The sign data is rebuilt from the raw station and QSO, not from the fields just
            // written, so both paths must normalise values the same way or the signature will not
            // match what the record shows.
            var signData = BuildSignData(station, qso);
            // These exact UTF-8 bytes are signed and, when SelfVerify is on, verified; a different
            // encoding would change the signature.
            var signBytes = GabbiEncoding.GetBytes(signData);
            var signature = certificate.SignSha1(signBytes);

            // A broken signer fails here, on this machine, instead of producing a file that
            // would be rejected after upload.
            if (options.SelfVerify && !certificate.VerifySha1(signBytes, signature))
            {
                throw new InvalidOperationException(
                    $"Self-verify failed for QSO {qso.Call} {FormatQsoDate(qso.QsoTimeUtc)} " +
                    $"{FormatQsoTime(qso.QsoTimeUtc)}. The certificate's public key does not match " +
                    "the signing key, or the sign-string was mangled.");
            }

            var base64 = Convert.ToBase64String(signature);
            var wrapped = WrapBase64(base64);

            // The wrapped payload ends in its own newline, and the header counts it.
            sb.Append('<').Append(SignatureSpecification).Append(':').Append(wrapped.Length)
                .Append(":6>").Append(wrapped);

            // SIGNDATA is written after the signature and sized in UTF-8 bytes like every other
            // field.
            if (options.EmitSignData)
                AppendLengthPrefixed(sb, "SIGNDATA", signData);

            sb.Append("<eor>\n\n");
            // The unwrapped Base64 is kept, not the wrapped file form.
            return new LotwSignedQso(qso, signData, base64);
        }

        /// <summary>The Base64 text wrapped at 64 columns, trailing newline included.</summary>
        private static string WrapBase64(string base64)
        {
            // Capacity covers one newline per 64-char line plus slack, so the builder does not
            // grow for typical signature sizes.
            var sb = new StringBuilder(base64.Length + base64.Length / 64 + 2);
            // Each step emits at most 64 chars and then a newline, so the result always ends in
            // '\n', even when the length is an exact multiple of 64.
            for (var i = 0; i < base64.Length; i += 64)
            {
                sb.Append(base64, i, Math.Min(64, base64.Length - i));
                sb.Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>Appends an optional field, skipping it entirely when the value is empty.</summary>
        private static void AppendOptional(StringBuilder sb, string field, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            // The trimmed value is both counted and written, so the prefix matches the text that
            // follows.
            AppendLengthPrefixed(sb, field, value.Trim());
        }

        /// <summary>The grammar's terminal form: name, colon, ByteCount, close, value, newline.</summary>
        private static void AppendLengthPrefixed(StringBuilder sb, string field, string value)
            => sb.Append('<').Append(field).Append(':').Append(GabbiEncoding.GetByteCount(value))
                .Append('>').Append(value).Append('\n');

        public static string NormalizeCallsign(string callsign)
            => string.IsNullOrWhiteSpace(callsign) ? string.Empty : callsign.Trim().ToUpperInvariant().Replace('_', '/');

        /// <summary>
        /// Returns null for blank input so optional fields are skipped.
        /// </summary>
        private static string? Upper(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    }
}
