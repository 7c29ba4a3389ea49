/*
 * Appends timestamped, area-tagged lines to a log file in the runtime folder, masking values that
 * follow password-like query keys, and reads the newest lines back as parsed rows. Writing,
 * trimming and reading share one lock, so they don't interleave within this process. After each
 * append, the file is cut to its tail once it passes about 2 MB.
 */
using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Sync
{
    /// <summary>
    /// Rolling, redacted local event log. Credential query fragments are masked before writing.
    /// </summary>
    public static class ActivityLog
    {
        /// <summary>
        /// A static lock, so it orders file access only among threads of this process.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>
        /// Case-insensitive; the value runs to the next '&amp;' or whitespace, so
        /// "a=1&amp;token=xyz q" becomes "a=1&amp;token=*** q".
        /// </summary>
        private static readonly Regex SecretQuery = new(
            "(?i)(password|passwd|pwd|api|key|token|secret)=[^&\\s]+",
            RegexOptions.Compiled);

        /// <summary>Runtime file path (created lazily).</summary>
        public static string FilePath => Path.Combine(RuntimePaths.RuntimeDir, "activity.log");

        /// <summary>Scrubs obvious credential query fragments from a message string.</summary>
        public static string Redact(string? message)
        {
            // Null or empty input is returned unchanged.
            return string.IsNullOrEmpty(message) ? message! : SecretQuery.Replace(message!, "$1=***");
        }

        /// <summary>Appends one redacted line (round-trip UTC timestamp, <c>[area]</c>, message).</summary>
        public static void Write(string area, string message)
        {
            // Only IOException is swallowed here; other exceptions reach the caller.
            try
            {
                RuntimePaths.EnsureRuntime();
                // The "o" timestamp contains no spaces, so the first " [" that ReadRecent finds is
                // the area bracket.
                var line = $"{DateTime.UtcNow:o} [{area}] {Redact(message)}{Environment.NewLine}";
                lock (Gate)
                {
                    File.AppendAllText(FilePath, line);
                    // Trimming follows the append inside the same lock, so the new line is always
                    // in the kept tail.
                    TrimIfHuge();
                }
            }
            catch (IOException)
            {
                // Logging must never break control flow.
            }
        }

        /// <summary>Last <paramref name="limit"/> lines, newest last; missing file yields empty.</summary>
        public static IReadOnlyList<ActivityLine> ReadRecent(int limit)
        {
            // A limit of zero or less reads one row, and anything above 200 reads 200.
            var take = Math.Clamp(limit, 1, 200);
            if (!File.Exists(FilePath))
            {
                return Array.Empty<ActivityLine>();
            }

            string[] rows;
            lock (Gate)
            {
                // TrimEntries strips the '\r' from CRLF endings, and blank lines are dropped.
                rows = File.ReadAllText(FilePath).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }

            // With 500 rows and take 200, rows 300 to 499 are returned.
            var slice = rows.Length > take ? rows[^take..] : rows;
            var outRows = new List<ActivityLine>(slice.Length);
            foreach (var row in slice)
            {
                var at = row.IndexOf(" [", StringComparison.Ordinal);
                if (at < 0)
                {
                    outRows.Add(new ActivityLine("", "", Redact(row)));
                    continue;
                }

                // The search starts at " [", so the area ends at the first "] " after it.
                var bracketEnd = row.IndexOf("] ", at, StringComparison.Ordinal);
                if (bracketEnd < 0)
                {
                    outRows.Add(new ActivityLine("", "", Redact(row)));
                    continue;
                }

                outRows.Add(new ActivityLine(
                    At: row[..at],
                    Area: row[(at + 2)..bracketEnd],
                    Message: Redact(row[(bracketEnd + 2)..])));
            }

            return outRows;
        }

        /// <summary>Parsed activity row.</summary>
        public sealed record ActivityLine(string At, string Area, string Message);

        /// <summary>Keeps only the last 400,000 characters once the file reaches ~2 MB.</summary>
        private static void TrimIfHuge()
        {
            var fi = new FileInfo(FilePath);
            // The size check is in bytes, but the kept tail is 400,000 characters and may begin
            // mid-line.
            if (!fi.Exists || fi.Length < 2_000_000)
            {
                return;
            }

            var tail = File.ReadAllText(FilePath);
            if (tail.Length < 400_000)
            {
                return;
            }

            File.WriteAllText(FilePath, tail[^400_000..]);
        }
    }
}
