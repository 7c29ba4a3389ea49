using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Lotw;

/// <summary>
/// Uploads the signed ADIF payload to LoTW and classifies the result.
/// </summary>
public sealed class LotwUploader
{
    public const string UploadEndpoint = "https://lotw.arrl.org/lotw/upload";

    /// <summary>
    /// Form part name that carries the <c>.tq8</c> file.
    /// </summary>
    public const string FileFieldName = "upfile";

    /// <summary>
    /// Browser user agent sent with every upload.
    /// </summary>
    public const string UserAgent = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0.0.0 Safari/537.36";

    /// <summary>
    /// Each verdict marker is matched on its own; Parse treats the upload as accepted whenever the
    /// accepted marker appears, even if a rejected marker is also present.
    /// </summary>
    private static readonly Regex AcceptedMarker = new(@"<!--\s*\.UPL\.\s*accepted\s*-->", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RejectedMarker = new(@"<!--\s*\.UPL\.\s*rejected\s*-->", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ResultComment = new(@"<!--\s*\.UPL\.\s*(?:accepted|rejected)\s*-->\s*(?<text>[^<]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Takes the first number followed by QSO or record and, later on the same sentence or line,
    /// added, accepted or processed; "12 QSOs added" gives 12.
    /// </summary>
    private static readonly Regex QsoCountPattern = new(@"(?<n>\d+)\s+(?:QSO|record)s?\b[^.\r\n]*?\b(?:added|accepted|processed)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DuplicateCountPattern = new(@"(?<n>\d+)\s+duplicate", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The reason text must be 3 to 300 characters and stops at a tag or line break, so a bare
    /// "error" with nothing after it does not match.
    /// </summary>
    private static readonly Regex ReasonPattern = new(@"(?:rejected|error|failed|invalid)\s*[:\-]?\s*(?<text>[^<\r\n]{3,300})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly HttpClient _http;
    private readonly int _maxAttempts;
    private readonly TimeSpan _backoffBase;

    public LotwUploader(HttpClient http, int maxAttempts = 3, TimeSpan? backoffBase = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // A zero or negative attempt count is raised to 1, so one POST is always made.
        _maxAttempts = Math.Max(1, maxAttempts);
        _backoffBase = backoffBase ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Posts the checked <c>.tq8</c> bytes to LoTW and returns the classified response.
    /// </summary>
    /// <param name="tq8">The signed upload file bytes.</param>
    /// <param name="stationCallsign">Used for the <c>multipart/form-data</c> file name.</param>
    public async Task<LotwUploadResult> UploadAsync(byte[] tq8, string stationCallsign, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tq8);

        if (tq8.Length == 0)
            // A zero-length part is a deterministic rejection; retrying or POSTing is just noise.
        {
            throw new ArgumentException("The .tq8 payload is empty.", nameof(tq8));
        }

        var fileName = BuildFileName(stationCallsign);
        Exception? lastTransportError = null;

        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            try
            {
                using var request = BuildRequest(tq8, fileName);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                // A 5xx response is retried only while attempts remain; on the last attempt it is
                // returned to Parse rather than thrown, so the caller still sees the body.
                if ((int)response.StatusCode >= 500 && attempt < _maxAttempts)
                {
                    await DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Any status below 500, including 4xx, is classified at once and never retried.
                return Parse(response.StatusCode, body);
            }
            catch (HttpRequestException ex) when (attempt < _maxAttempts)
            {
                lastTransportError = ex;
                await DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested && attempt < _maxAttempts)
            {
                // HttpClient surfaces its own timeout as cancellation.
                lastTransportError = ex;
                await DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only when the last attempt throws a transport error that the filters no longer
        // catch; that case rethrows directly, so in practice this line runs only if no attempt
        // ever returns.
        throw new HttpRequestException($"LoTW upload failed after {_maxAttempts} attempt(s).", lastTransportError);
    }

    /// <summary>
    /// Builds the request LoTW expects: one <c>upfile</c> part with a
    /// <c>&lt;CALL&gt;.tq8</c> file name.
    /// </summary>
    public static HttpRequestMessage BuildRequest(byte[] tq8, string fileName)
    {
        var content = new ByteArrayContent(tq8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // The file name set here becomes the filename in the part's Content-Disposition header.
        var form = new MultipartFormDataContent { { content, FileFieldName, fileName } };

        var request = new HttpRequestMessage(HttpMethod.Post, UploadEndpoint) { Content = form };

        request.Headers.UserAgent.ParseAdd(UserAgent);
        return request;
    }

    /// <summary>
    /// Classifies an upload response body.
    /// </summary>
    public static LotwUploadResult Parse(HttpStatusCode statusCode, string body)
    {
        var raw = body ?? string.Empty;

        var accepted = AcceptedMarker.IsMatch(raw);
        var rejected = RejectedMarker.IsMatch(raw);

        // Prefer the ".UPL. message" comment, then the text that follows the verdict marker.
        var uplMessage = ReadUplMessage(raw);
        if (string.IsNullOrWhiteSpace(uplMessage))
        {
            var marker = ResultComment.Match(raw);
            if (marker.Success)
            {
                uplMessage = Collapse(marker.Groups["text"].Value);
            }
        }

        var processed = QsoCountPattern.Match(raw);
        var qsoCount = processed.Success && int.TryParse(processed.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?)null;

        var duplicates = DuplicateCountPattern.Match(raw);
        var duplicate = duplicates.Success && int.TryParse(duplicates.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : (int?)null;

        string? reason = null;
        // A reason is only built for non-accepted results; an accepted upload keeps reason null
        // even if error wording appears in the body.
        if (!accepted)
        {
            reason = uplMessage;
            if (string.IsNullOrWhiteSpace(reason))
            {
                var match = ReasonPattern.Match(raw);
                if (match.Success)
                {
                    reason = Collapse(match.Value);
                }
            }

            if (string.IsNullOrWhiteSpace(reason))
            {
                // The fallback order puts an explicit rejection before the HTTP status, and the
                // status before the missing marker.
                reason = rejected
                    ? "LoTW rejected the upload without giving a reason."
                    : (int)statusCode >= 400
                        ? $"LoTW returned HTTP {(int)statusCode}."
                        : "LoTW did not return its acceptance marker.";
            }
        }

        return new LotwUploadResult(accepted, statusCode, qsoCount, duplicate, uplMessage, reason, raw);
    }

    /// <summary>
    /// A short, tag-free excerpt of an upload response body for display to the operator.
    /// </summary>
    public static string DiagnosticSnippet(string raw, int maxChars = 240)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Comment markers are blanked first so the text inside them survives the tag strip.
        var cleaned = raw.Replace("<!--", " ", StringComparison.Ordinal).Replace("-->", " ", StringComparison.Ordinal);
        cleaned = Regex.Replace(cleaned, @"<[^>]+>", " ");
        cleaned = WebUtility.HtmlDecode(cleaned);
        cleaned = Collapse(cleaned) ?? string.Empty;

        // The cut is by UTF-16 code units, so maxChars 240 gives 240 chars plus an ellipsis, 241
        // in total.
        return cleaned.Length <= maxChars ? cleaned : cleaned[..maxChars] + "…";
    }

    private static string? ReadUplMessage(string raw)
    {
        var commentStart = raw.IndexOf(".UPL. message", StringComparison.OrdinalIgnoreCase);
        if (commentStart < 0)
        {
            return null;
        }

        var contentStart = commentStart + ".UPL. message".Length;
        var commentEnd = raw.IndexOf("-->", contentStart, StringComparison.Ordinal);
        // An unterminated comment runs to the end of the body.
        var content = commentEnd < 0 ? raw[contentStart..] : raw[contentStart..commentEnd];

        return Collapse(content);
    }

    /// <summary>
    /// <c>&lt;CALL&gt;.tq8</c> — only the callsign's letters and digits survive, so a portable suffix
    /// such as <c>/P</c> can never turn into a path separator in the multipart header.
    /// Falls back to <c>sentinel.tq8</c> when no callsign is known.
    /// </summary>
    private static string BuildFileName(string stationCallsign)
    {
        var normalized = LotwSigner.NormalizeCallsign(stationCallsign ?? string.Empty);
        // Trimming underscores means "/P" style suffixes leave no trailing underscore; a callsign
        // made only of symbols becomes empty and falls back below.
        var safe = new string(normalized.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');

        return (safe.Length == 0 ? "sentinel" : safe) + ".tq8";
    }

    private Task DelayAsync(int attempt, CancellationToken cancellationToken)
    {
        // Delay doubles each attempt: with the 2 s base, waits are 2 s, then 4 s, then 8 s.
        var delay = _backoffBase * Math.Pow(2, attempt - 1);
        return Task.Delay(delay, cancellationToken);
    }

    private static string? Collapse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var collapsed = Regex.Replace(value.Trim(), @"\s+", " ");
        return collapsed.Length == 0 ? null : collapsed;
    }
}
