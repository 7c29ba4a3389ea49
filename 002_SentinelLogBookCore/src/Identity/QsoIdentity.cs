using System.Collections.Generic;

namespace SentinelLogBook.Core.Identity;

/// <summary>
/// One definition of "is this contact already in the log": a key built from station call,
/// contacted call, UTC start time to the second, band, mode and an optional contest id.
/// </summary>
public static class QsoIdentity
{
    /// <summary>
    /// The key is built from UTC fields, so two offsets of the same instant give the same key.
    /// </summary>
    public static DateTimeOffset AsUtc(DateTimeOffset value)
        => value.ToUniversalTime();

    /// <summary>
    /// An unspecified kind is taken as already UTC rather than local, so stored times without a
    /// kind are not shifted by the machine's time zone.
    /// </summary>
    public static DateTimeOffset AsUtc(DateTime value)
        => value.Kind == DateTimeKind.Unspecified
            ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
            : new DateTimeOffset(value).ToUniversalTime();

    /// <summary>
    /// Span form of the key builder.
    /// </summary>
    public static string Compute(
        ReadOnlySpan<char> stationCall,
        ReadOnlySpan<char> contactedCall,
        DateTimeOffset startUtc,
        ReadOnlySpan<char> band,
        ReadOnlySpan<char> mode,
        ReadOnlySpan<char> contestId = default)
    {
        var utc = startUtc.ToUniversalTime();
        // Fourteen chars hold yyyyMMddHHmmss; sub-second parts are dropped, so 12:00:05.900 and
        // 12:00:05.100 share a key.
        Span<char> stamp = stackalloc char[14];               // yyyyMMddHHmmss
        WriteStamp(utc.UtcDateTime, stamp);

        // Trimming and upper-casing make " k1abc" and "K1ABC" the same station; a blank or
        // all-space value becomes an empty segment.
        string station = Normalize(stationCall), callsign = Normalize(contactedCall),
            bandKey = Normalize(band), modeKey = Normalize(mode), contest = Normalize(contestId);

        // Rows without a contest id leave the last segment of the key empty.
        return string.Create(station.Length + callsign.Length + 14 + bandKey.Length + modeKey.Length
                             + contest.Length + 5,
            (station, callsign, Stamp: stamp.ToString(), bandKey, modeKey, contest),
            static (dest, s) =>
            {
                // The length passed to string.Create counts five '|' separators plus the fixed
                // 14-char stamp; any change in segment order or count must change that sum too.
                var i = 0;
                s.station.AsSpan().CopyTo(dest[i..]);
                i += s.station.Length;
                dest[i++] = '|';
                s.callsign.AsSpan().CopyTo(dest[i..]);
                i += s.callsign.Length;
                dest[i++] = '|';
                s.Stamp.AsSpan().CopyTo(dest[i..]);
                i += 14;
                dest[i++] = '|';
                s.bandKey.AsSpan().CopyTo(dest[i..]);
                i += s.bandKey.Length;
                dest[i++] = '|';
                s.modeKey.AsSpan().CopyTo(dest[i..]);
                i += s.modeKey.Length;
                dest[i++] = '|';
                s.contest.AsSpan().CopyTo(dest[i..]);
            });
    }

    // String forwarder; a null contest id counts as none.
    public static string Compute(string stationCall, string contactedCall,
        DateTimeOffset startUtc, string band, string mode, string? contestId = null)
        => Compute(stationCall.AsSpan(), contactedCall.AsSpan(), startUtc, band.AsSpan(), mode.AsSpan(), (contestId ?? "").AsSpan());

    /// <summary>
    /// Returns an empty string for blank input so the caller's length sum stays exact.
    /// </summary>
    private static string Normalize(ReadOnlySpan<char> value)
    {
        var trimmed = value.Trim();
        if (trimmed.IsEmpty) return string.Empty;
        return string.Create(trimmed.Length, trimmed.ToString(),
            static (span, src) => src.AsSpan().ToUpperInvariant(span));
    }

    // Write a 4-digit year / 2-digit fields as chars directly.
    private static void WriteStamp(DateTime utc, Span<char> dest)
    {
        Write4(dest, 0, utc.Year);
        Write2(dest, 4, utc.Month);
        Write2(dest, 6, utc.Day);
        Write2(dest, 8, utc.Hour);
        Write2(dest, 10, utc.Minute);
        Write2(dest, 12, utc.Second);
    }

    private static void Write4(Span<char> dest, int i, int n)
    {
        // Assumes a year of 0 to 9999, which DateTime guarantees; a year like 2024 writes
        // '2','0','2','4'.
        dest[i] = (char)('0' + (n / 1000));
        dest[i + 1] = (char)('0' + (n / 100 % 10));
        dest[i + 2] = (char)('0' + (n / 10 % 10));
        dest[i + 3] = (char)('0' + (n % 10));
    }

    private static void Write2(Span<char> dest, int i, int n)
    {
        // Fields are 0 to 59 here, so n / 10 is always one digit.
        dest[i] = (char)('0' + (n / 10));
        dest[i + 1] = (char)('0' + (n % 10));
    }

    /// <summary>
    /// Candidate keys for rows whose timestamp may differ in the seconds or whose mode may be
    /// labelled by its group or as DATA.
    /// </summary>
    public static HashSet<string> PossibleKeys(string stationCall, string contactedCall,
        DateTimeOffset startUtc, string band, string mode, string? modeGroup = null, string? contestId = null)
    {
        // Ordinal comparison is enough because every segment is already upper-cased.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var utc = AsUtc(startUtc);
        // The exact key is added first so a caller always gets at least one key, even when mode
        // and group are blank.
        keys.Add(Compute(stationCall, contactedCall, utc, band, mode, contestId));

        // Flooring to the minute matches rows logged only to HH:mm; 14:03:27 also yields 14:03:00.
        var floored = new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, TimeSpan.Zero);
        // When the time already has zero seconds, only one time is tried to avoid duplicate work.
        var times = floored == utc ? new[] { utc } : new[] { utc, floored };
        foreach (var t in times)
        foreach (var m in DistinctModes(mode, modeGroup))
            keys.Add(Compute(stationCall, contactedCall, t, band, m, contestId));

        return keys;
    }

    /// <summary>
    /// Yields each distinct normalized mode once: for mode "RTTY" and group "DATA" only RTTY and
    /// DATA come out.
    /// </summary>
    private static IEnumerable<string> DistinctModes(string mode, string? modeGroup)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in (string?[])[mode, modeGroup, "DATA"])
        {
            // A null or blank group is skipped rather than producing a key with an empty mode
            // segment.
            if (string.IsNullOrWhiteSpace(m)) continue;
            var c = Normalize(m);
            if (seen.Add(c)) yield return c;
        }
    }

    /// <summary>
    /// The window is inclusive: with the default 120, times exactly two minutes apart still match.
    /// </summary>
    public static bool SameQsoTime(DateTimeOffset left, DateTimeOffset right, int windowSeconds = 120)
        => Math.Abs((AsUtc(left) - AsUtc(right)).TotalSeconds) <= windowSeconds;
}
