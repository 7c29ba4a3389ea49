using System;
using System.Collections.Generic;
using System.Globalization;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Core.Radio;

namespace SentinelLogBook.Core.Contest;

/// <summary>
/// CQ WW RTTY point and multiplier calculation.
///
/// The result is a claimed score; the official contest robot is the real judge
/// of the score.
///
/// The rules:
///
///   1 pt  same country
///   2 pt  same continent (different country)
///   3 pt  different continent
///
///   Each (band, call) counts once. Maritime mobile (/MM) counts once and
///   never by country.
/// </summary>
public static class CqWwRttyScore
{
    /// <param name="stationCall">Our callsign — its country is the side of country-same.</param>
    /// <param name="categoryBand">"ALL" or a single band; QSOs on other bands are left out.</param>
    public static CqWwRttyScoreResult Compute(IEnumerable<CqWwRttyScoreQso> qsos,
                                              string stationCall,
                                              string categoryBand = "ALL")
    {
        // The station is mapped once; its continent and country key are the fixed side of every
        // point comparison below.
        var station = DxccMapper.Decide(stationCall, null);
        var stationCont = station.Continent;
        var stationCountry = CountryKey(stationCall, station.Adif);
        // An empty band means no band filter; any other value is the canonical band each row is
        // compared with.
        var band = NormalizeBand(categoryBand);

        // (band, call) and not the call alone — the multiplier "call word worked
        // per band" is about the band, so the same EA seen on 20 m and 40 m is two.
        var workedCalls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every multiplier key is prefixed with the band, so the same zone, country or area on two
        // bands counts twice.
        var zones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var countries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var wve = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var points = 0;
        var valid = 0;
        var keptDuplicates = 0;

        // Duplicate detection depends on input order: the first row of a (call, band) pair scores
        // and every later one is counted as kept duplicate.
        foreach (var qso in qsos)
        {
            // Own XQSOs and off-band QSOs neither score nor count as duplicates.
            if (qso.XQso)
            {
                continue;
            }

            var rowBand = Bands.Canonical(qso.Band);
            if (band.Length > 0 && !rowBand.Equals(band, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The call is used as logged, so the same station logged with and without a suffix
            // gives two keys.
            var workKey = qso.Call + "|" + rowBand;
            if (!workedCalls.Add(workKey))
            {
                // A busted dupe-check or a re-upload left a duplicate in the log.
                // It scores nothing, and it settles nothing twice.
                keptDuplicates++;
                continue;
            }

            var remote = DxccMapper.Decide(qso.Call, null);
            var maritime = IsMaritimeMobile(qso.Call);

            // /MM is one single item, counted once and never by country.
            var remoteCountry = maritime
                ? null
                : CountryKey(qso.Call, qso.Dxcc ?? remote.Adif);
            // A continent the log carries wins over the mapper's; an empty logged continent falls
            // back to the mapper.
            var remoteCont = qso.Continent.Length > 0 ? qso.Continent : remote.Continent;

            points += QsoPoints(stationCont, stationCountry, remoteCont, remoteCountry);
            valid++;

            // ---------------- multipliers (per band) ----------------

            var zone = CqWwRttyExchange.PadZone(qso.ReceivedZone);
            // The received zone wins; the mapper's CQ zone fills in only when none was received,
            // padded to two digits, so 5 becomes "05".
            if (zone.Length == 0 && remote.CqZone is { } z)
            {
                zone = z.ToString("00", CultureInfo.InvariantCulture);
            }
            if (zone.Length > 0)
            {
                zones.Add(rowBand + "|" + zone);
            }

            // Maritime mobile and unmappable calls have a null country key and add no country
            // multiplier.
            if (remoteCountry is { Length: > 0 })
            {
                countries.Add(rowBand + "|" + remoteCountry);
            }

            var qth = CqWwRttyExchange.CanonicalQth(qso.ReceivedQth);
            // Maritime mobile stations never add an area multiplier, whatever area they sent.
            if (!maritime && CqWwRttyExchange.IsWveQth(qth))
            {
                wve.Add(rowBand + "|" + qth);
            }
        }

        var multiplierCount = zones.Count + countries.Count + wve.Count;
        // Points multiply the summed multipliers, so a log with no multiplier at all scores 0; for
        // example 120 points and 3+4+1 multipliers give 960.
        var total = points * multiplierCount;

        return new CqWwRttyScoreResult(
            total,
            valid,
            points,
            zones.Count, countries.Count, wve.Count, multiplierCount,
            keptDuplicates,
            "claimed / local — the contest robot decides the official score");
    }

    /// <summary>
    /// One <see cref="CqWwRttyScoreQso"/> from an ADIF record. The exchange
    /// (state and zone) comes from <see cref="CqWwRttyExchange"/>.
    /// </summary>
    public static CqWwRttyScoreQso FromAdif(IReadOnlyDictionary<string, string> fields,
                                            string stationFallback)
    {
        var call = Get(fields, "CALL");
        // The station call comes from the record itself first, so a log mixing station calls keeps
        // each one; the fallback is used only when both fields are empty.
        var station = First(fields, "STATION_CALLSIGN", "OPERATOR");
        if (station.Length == 0)
        {
            station = stationFallback;
        }

        var (state, zone) = CqWwRttyExchange.FromAdif(fields);

        return new CqWwRttyScoreQso(
            call,
            Get(fields, "BAND"),
            station,
            Get(fields, "CONT"),
            int.TryParse(Get(fields, "DXCC"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dx) ? dx : null,
            state,
            zone,
            Get(fields, "APP_SENTINEL_XQSO").Equals("Y", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Country is checked before continent, so a same-country contact is 1 point even when the
    /// continents differ or are unknown.
    /// </summary>
    private static int QsoPoints(string stationCont, string? stationCountry, string otherCont, string? otherCountry)
    {
        var sameCountry = stationCountry is { Length: > 0 }
            && otherCountry is { Length: > 0 }
            && stationCountry.Equals(otherCountry, StringComparison.OrdinalIgnoreCase);

        if (sameCountry)
        {
            return 1;
        }

        var sameContinent = stationCont.Length > 0
            && otherCont.Length > 0
            && stationCont.Equals(otherCont, StringComparison.OrdinalIgnoreCase);

        if (sameContinent)
        {
            return 2;
        }

        // Both continents known and different.
        if (stationCont.Length > 0 && otherCont.Length > 0)
        {
            return 3;
        }

        // A continent is unknown: a known, different country counts as 3,
        // no country at all as 1.
        return otherCountry is { Length: > 0 } ? 3 : 1;
    }

    /// <summary>
    /// The contest country of a call. /MM has none; IT9 and IG9/IH9 are
    /// countries of their own, and so is TA1; otherwise the DXCC number the log
    /// carries decides, else the one the mapper finds.
    /// </summary>
    private static string? CountryKey(string call, int? dxcc)
    {
        // /MM is its own item.
        if (IsMaritimeMobile(call))
        {
            return null;
        }

        // IT9 and IG9/IH9 are countries of their own for the contest.
        var key = call.Trim().ToUpperInvariant();
        // These special cases run before the DXCC number, so they override any number the log
        // carries.
        if (key.StartsWith("IT9", StringComparison.Ordinal) || key.Contains("/IT9", StringComparison.Ordinal))
        {
            return "IT9";
        }

        if (key.StartsWith("IG9", StringComparison.Ordinal) || key.StartsWith("IH9", StringComparison.Ordinal)
            || key.Contains("/IG9", StringComparison.Ordinal) || key.Contains("/IH9", StringComparison.Ordinal))
        {
            return "IG9";
        }

        // TA1 followed by a letter is its own item, apart from TA.
        if (key.StartsWith("TA1", StringComparison.Ordinal) && key.Length >= 4 && !char.IsDigit(key[3]))
        {
            return "TA1";
        }

        // An explicit DXCC the log already carries is the best there is.
        if (dxcc is > 0)
        {
            return "DXCC:" + dxcc.Value.ToString(CultureInfo.InvariantCulture);
        }

        var decided = DxccMapper.Decide(call, null);
        // A zero or null mapper result gives no key, which elsewhere counts as "no country".
        return decided.Adif is > 0
            ? "DXCC:" + decided.Adif.Value.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    private static bool IsMaritimeMobile(string call) =>
        call.Trim().EndsWith("/MM", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeBand(string? categoryBand)
    {
        var band = (categoryBand ?? "ALL").Trim().ToUpperInvariant();
        // Canonical form makes the filter match rows whose band text is spelled differently.
        return band.Length == 0 || band == "ALL" ? "" : Bands.Canonical(band);
    }

    private static string Get(IReadOnlyDictionary<string, string> fields, string name) =>
        fields.TryGetValue(name, out var value) ? value.Trim() : "";

    private static string First(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        foreach (var name in names)
        {
            var value = Get(fields, name);
            if (value.Length > 0)
            {
                return value;
            }
        }

        return "";
    }
}
