/*
 * Keeps a fixed in-memory table of DXCC entity rows, split into a Current array and a Deleted
 * array, and answers lookups by numeric ADIF code or by country name. A lookup by code scans
 * Current before Deleted, so a current row wins over a deleted one with the same code, and All
 * merges both arrays under the same rule. A lookup by name first normalizes the input by trimming
 * it, uppercasing it and collapsing runs of spaces. It then tries a small alias table whose codes
 * are resolved through Find, and otherwise compares the input against the normalized names of
 * Current rows only. All state is static and built by field initializers, and nothing in this
 * class writes to it afterwards.
 */
namespace SentinelLogBook.Core.Catalog;

/// <summary>
/// ADIF DXCC snapshot: 340 current entities plus deleted ones. Kosovo included.
/// </summary>
public static class DxccSeed
{
    /// <summary>
    /// Fixed at compile time and kept apart from the arrays. Find, FindByName and All never read
    /// it, so adding or removing a row in Current leaves it unchanged. Any consumer that compares
    /// it with Current.Length has to keep the two in step by hand.
    /// </summary>
    public const int CurrentCount = 340;

    /// <summary>
    /// Maps already-normalized spellings to ADIF codes, which FindByName passes to Find. Keys must
    /// be written exactly as NormalizeCountry produces them (uppercase, trimmed, single-spaced),
    /// because the ordinal comparer does no case folding; a key written as "Usa" would never match.
    /// Several keys may share a code: USA and UNITED STATES OF AMERICA both give 291, and ENGLAND,
    /// GREAT BRITAIN and UNITED KINGDOM all give 223. Every code listed here has a row in Current,
    /// so each alias resolves to a current entity.
    /// </summary>
    private static readonly Dictionary<string, int> CountryAliases = new(StringComparer.Ordinal)
    {
        ["UNITED STATES OF AMERICA"] = 291,
        ["USA"] = 291,
        ["SOUTH KOREA"] = 137,
        ["REPUBLIC OF KOREA"] = 137,
        ["NORTH KOREA"] = 344,
        ["ENGLAND"] = 223,
        ["SCOTLAND"] = 279,
        ["GREAT BRITAIN"] = 223,
        ["UNITED KINGDOM"] = 223,
        ["RUSSIA"] = 54,
        ["ASIATIC RUSSIA"] = 15,
        ["EUROPEAN RUSSIA"] = 54
    };

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, and for names that neither an alias
    /// nor a Current row name matches exactly after normalization. No partial or prefix matching is
    /// done, so "Germany" returns null while "fed. rep. of germany" finds code 230. Deleted rows
    /// are never found by name, even though Find returns them by code.
    /// </summary>
    public static DxccSeedRow? FindByName(string country)
    {
        // Normalizing once here lets both the alias lookup and the row comparison use plain
        // ordinal equality. For example, "  united   kingdom " becomes "UNITED KINGDOM", which
        // hits the alias for 223.
        var n = NormalizeCountry(country);
        // An empty normalized value means the input was null or blank. Returning early keeps it
        // from being compared with anything.
        if (n.Length == 0) return null;
        // An alias hit skips the name scan and goes through Find, so the result is whatever Find
        // returns for that code, checking Current first and then Deleted. "USA" gives 291 and the
        // United States row. "RUSSIA" has no row of that name and is reachable only through this
        // table, resolving to code 54.
        if (CountryAliases.TryGetValue(n, out var adif)) return Find(adif);
        // Fallback scan of Current only, returning the first row whose normalized name equals the
        // input. Each row name is normalized again on every call, which costs one string
        // normalization per row per lookup. In return, row names can stay in their display casing
        // and spacing.
        foreach (var row in Current)
        {
            // Both sides pass through the same normalization, so "Fed. Rep. of Germany" and "FED.
            // REP. OF GERMANY" compare equal.
            if (NormalizeCountry(row.Name) == n) return row;
        }
        // Reached when no alias and no Current row name matched. Deleted is not consulted for
        // names.
        return null;
    }

    /// <summary>
    /// Accepts null even though FindByName's parameter is non-nullable. Null and whitespace-only
    /// strings both map to the empty string.
    /// </summary>
    private static string NormalizeCountry(string? raw)
    {
        // IsNullOrWhiteSpace covers null, "" and strings made only of whitespace, so Trim below
        // never sees null.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // ToUpperInvariant keeps the key independent of the current culture, so the same input
        // always yields the same key. The following loop is needed because one Replace pass only
        // shortens runs of spaces. For example, three spaces become two after the first pass ("A
        // B" to "A  B") and one after the second, at which point Contains fails and the loop ends.
        // Only the space character is collapsed; tabs inside the string stay, although Trim has
        // already removed whitespace at both ends.
        var n = raw.Trim().ToUpperInvariant();
        while (n.Contains("  ", StringComparison.Ordinal)) n = n.Replace("  ", " ", StringComparison.Ordinal);
        // The result is the key form shared by the alias table and the row-name comparison.
        return n;
    }

    /// <summary>
    /// Linear search by ADIF code, over Current and then Deleted. Because Current is searched
    /// first, a code present in both arrays resolves to the current row. Codes in neither array,
    /// including zero or negative values, yield null.
    /// </summary>
    public static DxccSeedRow? Find(int adif)
    {
        // There is no index by code; each call compares row by row until the first hit, so the
        // earliest row with a given code in Current is the one returned.
        foreach (var row in Current)
        {
            if (row.Adif == adif) return row;
        }
        // Only reached when no current row has the code. For example, Find(229) misses every
        // Current row and returns the German Democratic Republic row from Deleted.
        foreach (var row in Deleted)
        {
            if (row.Adif == adif) return row;
        }
        // Null signals a code unknown to both arrays; no exception is thrown.
        return null;
    }

    /// <summary>
    /// Builds the union of both arrays with one entry per ADIF code. A new dictionary and a new
    /// array are created on each call, so callers can reorder or keep the returned array without
    /// affecting later calls or the source arrays.
    /// </summary>
    public static IReadOnlyList<DxccSeedRow> All()
    {
        // Capacity is set to the combined length so the dictionary does not have to grow while
        // both arrays are added.
        var dict = new Dictionary<int, DxccSeedRow>(Current.Length + Deleted.Length);
        // Indexer assignment overwrites. If a code were repeated within Current, the later row
        // would replace the earlier one here, whereas Find would return the earlier one.
        foreach (var row in Current) dict[row.Adif] = row;
        // The second pass adds deleted entities only where their code is not already taken by a
        // current row.
        foreach (var row in Deleted)
        {
            // The ContainsKey guard keeps the current row when a deleted row has the same code,
            // matching Find's Current-first rule. With the rows as shown, the deleted codes 488,
            // 229, 85 and 151 do not appear in Current, so every deleted row is added.
            if (!dict.ContainsKey(row.Adif)) dict[row.Adif] = row;
        }
        // Dictionary enumeration order is unspecified, so callers that need a stable order, such
        // as by code or by name, should sort the result themselves.
        return dict.Values.ToArray();
    }

    /// <summary>
    /// Each row here passes "current", false and null as its last three constructor arguments,
    /// whereas Deleted rows pass "deleted", true and a date string. Find and FindByName scan this
    /// array linearly and stop at the first match, so a repeated code or normalized name would hide
    /// any later row from them. The readonly modifier fixes only the array reference. Elements can
    /// still be replaced through the public field, and every lookup reads the array as it stands at
    /// call time.
    /// </summary>
    public static readonly DxccSeedRow[] Current =
    [
        new(1, "Canada", "VE", "NA", 5, 9, "current", false, null),
        new(3, "Afghanistan", "YA", "AS", 21, 40, "current", false, null),
        new(4, "Agalega & St. Brandon", "3B6", "AF", 39, 53, "current", false, null),
        new(5, "Aland Islands", "OH0", "EU", 15, 18, "current", false, null),
        new(6, "Alaska", "KL", "NA", 1, 1, "current", false, null),
        new(7, "Albania", "ZA", "EU", 15, 28, "current", false, null),
        new(9, "American Samoa", "KH8", "OC", 32, 62, "current", false, null),
        new(10, "Amsterdam & St. Paul Is.", "FT/Z", "AF", 39, 68, "current", false, null),
        new(11, "Andaman & Nicobar Is.", "VU4", "AS", 26, 49, "current", false, null),
        new(12, "Anguilla", "VP2E", "NA", 8, 11, "current", false, null),
        new(13, "Antarctica", "CE9", "SA", 13, 74, "current", false, null),
        new(14, "Armenia", "EK", "AS", 21, 29, "current", false, null),
        new(15, "Asiatic Russia", "UA9", "AS", 17, 30, "current", false, null),
        new(16, "N.Z. Subantarctic Is.", "ZL9", "OC", 32, 60, "current", false, null),
        new(17, "Aves Island", "YV0", "NA", 8, 11, "current", false, null),
        new(18, "Azerbaijan", "4J", "AS", 21, 29, "current", false, null),
        new(20, "Baker & Howland Islands", "KH1", "OC", 31, 61, "current", false, null),
        new(21, "Balearic Islands", "EA6", "EU", 14, 37, "current", false, null),
        new(22, "Palau", "T8", "OC", 27, 64, "current", false, null),
        new(24, "Bouvet", "3Y/B", "AF", 38, 67, "current", false, null),
        new(27, "Belarus", "EU", "EU", 16, 29, "current", false, null),
        new(29, "Canary Islands", "EA8", "AF", 33, 36, "current", false, null),
        new(31, "Central Kiribati", "T31", "OC", 31, 62, "current", false, null),
        new(32, "Ceuta & Melilla", "EA9", "AF", 33, 37, "current", false, null),
        new(33, "Chagos Islands", "VQ9", "AF", 39, 41, "current", false, null),
        new(34, "Chatham Islands", "ZL7", "OC", 32, 60, "current", false, null),
        new(35, "Christmas Island", "VK9X", "OC", 29, 54, "current", false, null),
        new(36, "Clipperton Island", "FO/C", "NA", 7, 10, "current", false, null),
        new(37, "Cocos Island", "TI9", "NA", 7, 11, "current", false, null),
        new(38, "Cocos (Keeling) Islands", "VK9C", "OC", 29, 54, "current", false, null),
        new(40, "Crete", "SV9", "EU", 20, 28, "current", false, null),
        new(41, "Crozet Island", "FT/W", "AF", 39, 68, "current", false, null),
        new(43, "Desecheo Island", "KP5", "NA", 8, 11, "current", false, null),
        new(45, "Dodecanese", "SV5", "EU", 20, 28, "current", false, null),
        new(46, "East Malaysia", "9M6", "OC", 28, 54, "current", false, null),
        new(47, "Easter Island", "CE0Y", "SA", 12, 63, "current", false, null),
        new(48, "Eastern Kiribati", "T32", "OC", 31, 61, "current", false, null),
        new(49, "Equatorial Guinea", "3C", "AF", 36, 47, "current", false, null),
        new(50, "Mexico", "XE", "NA", 6, 10, "current", false, null),
        new(51, "Eritrea", "E3", "AF", 37, 48, "current", false, null),
        new(52, "Estonia", "ES", "EU", 15, 29, "current", false, null),
        new(53, "Ethiopia", "ET", "AF", 37, 48, "current", false, null),
        new(54, "European Russia", "UA", "EU", 16, 29, "current", false, null),
        new(56, "Fernando de Noronha", "PY0F", "SA", 11, 13, "current", false, null),
        new(60, "Bahamas", "C6", "NA", 8, 11, "current", false, null),
        new(61, "Franz Josef Land", "R1FJ", "EU", 40, 75, "current", false, null),
        new(62, "Barbados", "8P", "NA", 8, 11, "current", false, null),
        new(63, "French Guiana", "FY", "SA", 9, 12, "current", false, null),
        new(64, "Bermuda", "VP9", "NA", 5, 11, "current", false, null),
        new(65, "British Virgin Islands", "VP2V", "NA", 8, 11, "current", false, null),
        new(66, "Belize", "V3", "NA", 7, 11, "current", false, null),
        new(69, "Cayman Islands", "ZF", "NA", 8, 11, "current", false, null),
        new(70, "Cuba", "CM", "NA", 8, 11, "current", false, null),
        new(71, "Galapagos Islands", "HC8", "SA", 10, 12, "current", false, null),
        new(72, "Dominican Republic", "HI", "NA", 8, 11, "current", false, null),
        new(74, "El Salvador", "YS", "NA", 7, 11, "current", false, null),
        new(75, "Georgia", "4L", "AS", 21, 29, "current", false, null),
        new(76, "Guatemala", "TG", "NA", 7, 11, "current", false, null),
        new(77, "Grenada", "J3", "NA", 8, 11, "current", false, null),
        new(78, "Haiti", "HH", "NA", 8, 11, "current", false, null),
        new(79, "Guadeloupe", "FG", "NA", 8, 11, "current", false, null),
        new(80, "Honduras", "HR", "NA", 7, 11, "current", false, null),
        new(82, "Jamaica", "6Y", "NA", 8, 11, "current", false, null),
        new(84, "Martinique", "FM", "NA", 8, 11, "current", false, null),
        new(86, "Nicaragua", "YN", "NA", 7, 11, "current", false, null),
        new(88, "Panama", "HP", "NA", 7, 11, "current", false, null),
        new(89, "Turks & Caicos Islands", "VP5", "NA", 8, 11, "current", false, null),
        new(90, "Trinidad & Tobago", "9Y", "SA", 9, 11, "current", false, null),
        new(91, "Aruba", "P4", "SA", 9, 11, "current", false, null),
        new(94, "Antigua & Barbuda", "V2", "NA", 8, 11, "current", false, null),
        new(95, "Dominica", "J7", "NA", 8, 11, "current", false, null),
        new(96, "Montserrat", "VP2M", "NA", 8, 11, "current", false, null),
        new(97, "St. Lucia", "J6", "NA", 8, 11, "current", false, null),
        new(98, "St. Vincent", "J8", "NA", 8, 11, "current", false, null),
        new(99, "Glorioso Islands", "FT/G", "AF", 39, 53, "current", false, null),
        new(100, "Argentina", "LU", "SA", 13, 14, "current", false, null),
        new(103, "Guam", "KH2", "OC", 27, 64, "current", false, null),
        new(104, "Bolivia", "CP", "SA", 10, 12, "current", false, null),
        new(105, "Guantanamo Bay", "KG4", "NA", 8, 11, "current", false, null),
        new(106, "Guernsey", "GU", "EU", 14, 27, "current", false, null),
        new(107, "Guinea", "3X", "AF", 35, 46, "current", false, null),
        new(108, "Brazil", "PY", "SA", 11, 15, "current", false, null),
        new(109, "Guinea-Bissau", "J5", "AF", 35, 46, "current", false, null),
        new(110, "Hawaii", "KH6", "OC", 31, 61, "current", false, null),
        new(111, "Heard Island", "VK0H", "AF", 39, 68, "current", false, null),
        new(112, "Chile", "CE", "SA", 12, 14, "current", false, null),
        new(114, "Isle of Man", "GD", "EU", 14, 27, "current", false, null),
        new(116, "Colombia", "HK", "SA", 9, 12, "current", false, null),
        new(117, "ITU HQ", "4U1I", "EU", 14, 28, "current", false, null),
        new(118, "Jan Mayen", "JX", "EU", 40, 18, "current", false, null),
        new(120, "Ecuador", "HC", "SA", 10, 12, "current", false, null),
        new(122, "Jersey", "GJ", "EU", 14, 27, "current", false, null),
        new(123, "Johnston Island", "KH3", "OC", 31, 61, "current", false, null),
        new(124, "Juan de Nova & Europa", "FT/J", "AF", 39, 53, "current", false, null),
        new(125, "Juan Fernandez Islands", "CE0Z", "SA", 12, 14, "current", false, null),
        new(126, "Kaliningrad", "UA2", "EU", 15, 29, "current", false, null),
        new(129, "Guyana", "8R", "SA", 9, 12, "current", false, null),
        new(130, "Kazakhstan", "UN", "AS", 17, 30, "current", false, null),
        new(131, "Kerguelen Islands", "FT/X", "AF", 39, 68, "current", false, null),
        new(132, "Paraguay", "ZP", "SA", 11, 14, "current", false, null),
        new(133, "Kermadec Islands", "ZL8", "OC", 32, 60, "current", false, null),
        new(135, "Kyrgyzstan", "EX", "AS", 17, 30, "current", false, null),
        new(136, "Peru", "OA", "SA", 10, 12, "current", false, null),
        new(137, "Republic of Korea", "HL", "AS", 25, 44, "current", false, null),
        new(138, "Kure Island", "KH7K", "OC", 31, 61, "current", false, null),
        new(140, "Suriname", "PZ", "SA", 9, 12, "current", false, null),
        new(141, "Falkland Islands", "VP8", "SA", 13, 16, "current", false, null),
        new(142, "Lakshadweep Islands", "VU7", "AS", 22, 41, "current", false, null),
        new(143, "Laos", "XW", "AS", 26, 49, "current", false, null),
        new(144, "Uruguay", "CX", "SA", 13, 14, "current", false, null),
        new(145, "Latvia", "YL", "EU", 15, 29, "current", false, null),
        new(146, "Lithuania", "LY", "EU", 15, 29, "current", false, null),
        new(147, "Lord Howe Island", "VK9L", "OC", 30, 60, "current", false, null),
        new(148, "Venezuela", "YV", "SA", 9, 12, "current", false, null),
        new(149, "Azores", "CU", "EU", 14, 36, "current", false, null),
        new(150, "Australia", "VK", "OC", 30, 59, "current", false, null),
        new(152, "Macao", "XX9", "AS", 24, 44, "current", false, null),
        new(153, "Macquarie Island", "VK0M", "OC", 30, 60, "current", false, null),
        new(157, "Nauru", "C2", "OC", 31, 65, "current", false, null),
        new(158, "Vanuatu", "YJ", "OC", 32, 56, "current", false, null),
        new(159, "Maldives", "8Q", "AS", 22, 41, "current", false, null),
        new(160, "Tonga", "A3", "OC", 32, 62, "current", false, null),
        new(161, "Malpelo Island", "HK0/M", "SA", 9, 12, "current", false, null),
        new(162, "New Caledonia", "FK", "OC", 32, 56, "current", false, null),
        new(163, "Papua New Guinea", "P2", "OC", 28, 51, "current", false, null),
        new(165, "Mauritius", "3B8", "AF", 39, 53, "current", false, null),
        new(166, "Mariana Islands", "KH0", "OC", 27, 64, "current", false, null),
        new(167, "Market Reef", "OJ0", "EU", 15, 18, "current", false, null),
        new(168, "Marshall Islands", "V7", "OC", 31, 65, "current", false, null),
        new(169, "Mayotte", "FH", "AF", 39, 53, "current", false, null),
        new(170, "New Zealand", "ZL", "OC", 32, 60, "current", false, null),
        new(171, "Mellish Reef", "VK9M", "OC", 30, 56, "current", false, null),
        new(172, "Pitcairn Island", "VP6", "OC", 32, 63, "current", false, null),
        new(173, "Micronesia", "V6", "OC", 27, 65, "current", false, null),
        new(174, "Midway Island", "KH4", "OC", 31, 61, "current", false, null),
        new(175, "French Polynesia", "FO", "OC", 32, 63, "current", false, null),
        new(176, "Fiji", "3D2", "OC", 32, 56, "current", false, null),
        new(177, "Minami Torishima", "JD/M", "OC", 27, 90, "current", false, null),
        new(179, "Moldova", "ER", "EU", 16, 29, "current", false, null),
        new(180, "Mount Athos", "SV/A", "EU", 20, 28, "current", false, null),
        new(181, "Mozambique", "C9", "AF", 37, 53, "current", false, null),
        new(182, "Navassa Island", "KP1", "NA", 8, 11, "current", false, null),
        new(185, "Solomon Islands", "H4", "OC", 28, 51, "current", false, null),
        new(187, "Niger", "5U", "AF", 35, 46, "current", false, null),
        new(188, "Niue", "E6", "OC", 32, 62, "current", false, null),
        new(189, "Norfolk Island", "VK9N", "OC", 32, 60, "current", false, null),
        new(190, "Samoa", "5W", "OC", 32, 62, "current", false, null),
        new(191, "North Cook Islands", "E5/N", "OC", 32, 62, "current", false, null),
        new(192, "Ogasawara", "JD/O", "AS", 27, 45, "current", false, null),
        new(195, "Annobon Island", "3C0", "AF", 36, 52, "current", false, null),
        new(197, "Palmyra & Jarvis Islands", "KH5", "OC", 31, 61, "current", false, null),
        new(199, "Peter 1 Island", "3Y/P", "SA", 12, 72, "current", false, null),
        new(201, "Pr. Edward & Marion Is.", "ZS8", "AF", 38, 57, "current", false, null),
        new(202, "Puerto Rico", "KP4", "NA", 8, 11, "current", false, null),
        new(203, "Andorra", "C3", "EU", 14, 27, "current", false, null),
        new(204, "Revillagigedo", "XF4", "NA", 6, 10, "current", false, null),
        new(205, "Ascension Island", "ZD8", "AF", 36, 66, "current", false, null),
        new(206, "Austria", "OE", "EU", 15, 28, "current", false, null),
        new(207, "Rodriguez Island", "3B9", "AF", 39, 53, "current", false, null),
        new(209, "Belgium", "ON", "EU", 14, 27, "current", false, null),
        new(211, "Sable Island", "CY0", "NA", 5, 9, "current", false, null),
        new(212, "Bulgaria", "LZ", "EU", 20, 28, "current", false, null),
        new(213, "St. Martin", "FS", "NA", 8, 11, "current", false, null),
        new(214, "Corsica", "TK", "EU", 15, 28, "current", false, null),
        new(215, "Cyprus", "5B", "AS", 20, 39, "current", false, null),
        new(216, "San Andres & Providencia", "HK0/A", "NA", 7, 11, "current", false, null),
        new(217, "San Felix & San Ambrosio", "CE0X", "SA", 12, 14, "current", false, null),
        new(219, "Sao Tome & Principe", "S9", "AF", 36, 47, "current", false, null),
        new(221, "Denmark", "OZ", "EU", 14, 18, "current", false, null),
        new(222, "Faroe Islands", "OY", "EU", 14, 18, "current", false, null),
        new(223, "England", "G", "EU", 14, 27, "current", false, null),
        new(224, "Finland", "OH", "EU", 15, 18, "current", false, null),
        new(225, "Sardinia", "IS", "EU", 15, 28, "current", false, null),
        new(227, "France", "F", "EU", 14, 27, "current", false, null),
        new(230, "Fed. Rep. of Germany", "DL", "EU", 14, 28, "current", false, null),
        new(232, "Somalia", "T5", "AF", 37, 48, "current", false, null),
        new(233, "Gibraltar", "ZB", "EU", 14, 37, "current", false, null),
        new(234, "South Cook Islands", "E5/S", "OC", 32, 63, "current", false, null),
        new(235, "South Georgia Island", "VP8/G", "SA", 13, 73, "current", false, null),
        new(236, "Greece", "SV", "EU", 20, 28, "current", false, null),
        new(237, "Greenland", "OX", "NA", 40, 5, "current", false, null),
        new(238, "South Orkney Islands", "VP8/O", "SA", 13, 73, "current", false, null),
        new(239, "Hungary", "HA", "EU", 15, 28, "current", false, null),
        new(240, "South Sandwich Islands", "VP8/S", "SA", 13, 73, "current", false, null),
        new(241, "South Shetland Islands", "VP8/H", "SA", 13, 73, "current", false, null),
        new(242, "Iceland", "TF", "EU", 40, 17, "current", false, null),
        new(245, "Ireland", "EI", "EU", 14, 27, "current", false, null),
        new(246, "Sov Mil Order of Malta", "1A", "EU", 15, 28, "current", false, null),
        new(247, "Spratly Islands", "1S", "AS", 26, 50, "current", false, null),
        new(248, "Italy", "I", "EU", 15, 28, "current", false, null),
        new(249, "St. Kitts & Nevis", "V4", "NA", 8, 11, "current", false, null),
        new(250, "St. Helena", "ZD7", "AF", 36, 66, "current", false, null),
        new(251, "Liechtenstein", "HB0", "EU", 14, 28, "current", false, null),
        new(252, "St. Paul Island", "CY9", "NA", 5, 9, "current", false, null),
        new(253, "St. Peter & St. Paul", "PY0S", "SA", 11, 13, "current", false, null),
        new(254, "Luxembourg", "LX", "EU", 14, 27, "current", false, null),
        new(256, "Madeira Islands", "CT3", "AF", 33, 36, "current", false, null),
        new(257, "Malta", "9H", "EU", 15, 28, "current", false, null),
        new(259, "Svalbard", "JW", "EU", 40, 18, "current", false, null),
        new(260, "Monaco", "3A", "EU", 14, 27, "current", false, null),
        new(262, "Tajikistan", "EY", "AS", 17, 30, "current", false, null),
        new(263, "Netherlands", "PA", "EU", 14, 27, "current", false, null),
        new(265, "Northern Ireland", "GI", "EU", 14, 27, "current", false, null),
        new(266, "Norway", "LA", "EU", 14, 18, "current", false, null),
        new(269, "Poland", "SP", "EU", 15, 28, "current", false, null),
        new(270, "Tokelau Islands", "ZK3", "OC", 31, 62, "current", false, null),
        new(272, "Portugal", "CT", "EU", 14, 37, "current", false, null),
        new(273, "Trindade & Martim Vaz", "PY0T", "SA", 11, 15, "current", false, null),
        new(274, "Tristan da Cunha & Gough Islands", "ZD9", "AF", 38, 66, "current", false, null),
        new(275, "Romania", "YO", "EU", 20, 28, "current", false, null),
        new(276, "Tromelin Island", "FT/T", "AF", 39, 53, "current", false, null),
        new(277, "St. Pierre & Miquelon", "FP", "NA", 5, 9, "current", false, null),
        new(278, "San Marino", "T7", "EU", 15, 28, "current", false, null),
        new(279, "Scotland", "GM", "EU", 14, 27, "current", false, null),
        new(280, "Turkmenistan", "EZ", "AS", 17, 30, "current", false, null),
        new(281, "Spain", "EA", "EU", 14, 37, "current", false, null),
        new(282, "Tuvalu", "T2", "OC", 31, 65, "current", false, null),
        new(283, "UK Base Areas on Cyprus", "ZC4", "AS", 20, 39, "current", false, null),
        new(284, "Sweden", "SM", "EU", 14, 18, "current", false, null),
        new(285, "US Virgin Islands", "KP2", "NA", 8, 11, "current", false, null),
        new(286, "Uganda", "5X", "AF", 37, 48, "current", false, null),
        new(287, "Switzerland", "HB", "EU", 14, 28, "current", false, null),
        new(288, "Ukraine", "UR", "EU", 16, 29, "current", false, null),
        new(289, "United Nations HQ", "4U1U", "NA", 5, 8, "current", false, null),
        new(291, "United States", "K", "NA", 5, 8, "current", false, null),
        new(292, "Uzbekistan", "UK", "AS", 17, 30, "current", false, null),
        new(293, "Vietnam", "3W", "AS", 26, 49, "current", false, null),
        new(294, "Wales", "GW", "EU", 14, 27, "current", false, null),
        new(295, "Vatican City", "HV", "EU", 15, 28, "current", false, null),
        new(296, "Serbia", "YU", "EU", 15, 28, "current", false, null),
        new(297, "Wake Island", "KH9", "OC", 31, 65, "current", false, null),
        new(298, "Wallis & Futuna Islands", "FW", "OC", 32, 62, "current", false, null),
        new(299, "West Malaysia", "9M2", "AS", 28, 54, "current", false, null),
        new(301, "Western Kiribati", "T30", "OC", 31, 65, "current", false, null),
        new(302, "Western Sahara", "S0", "AF", 33, 46, "current", false, null),
        new(303, "Willis Island", "VK9W", "OC", 30, 55, "current", false, null),
        new(304, "Bahrain", "A9", "AS", 21, 39, "current", false, null),
        new(305, "Bangladesh", "S2", "AS", 22, 41, "current", false, null),
        new(306, "Bhutan", "A5", "AS", 22, 41, "current", false, null),
        new(308, "Costa Rica", "TI", "NA", 7, 11, "current", false, null),
        new(309, "Myanmar", "XZ", "AS", 26, 49, "current", false, null),
        new(312, "Cambodia", "XU", "AS", 26, 49, "current", false, null),
        new(315, "Sri Lanka", "4S", "AS", 22, 41, "current", false, null),
        new(318, "China", "BY", "AS", 24, 44, "current", false, null),
        new(321, "Hong Kong", "VR", "AS", 24, 44, "current", false, null),
        new(324, "India", "VU", "AS", 22, 41, "current", false, null),
        new(327, "Indonesia", "YB", "OC", 28, 54, "current", false, null),
        new(330, "Iran", "EP", "AS", 21, 40, "current", false, null),
        new(333, "Iraq", "YI", "AS", 21, 39, "current", false, null),
        new(336, "Israel", "4X", "AS", 20, 39, "current", false, null),
        new(339, "Japan", "JA", "AS", 25, 45, "current", false, null),
        new(342, "Jordan", "JY", "AS", 20, 39, "current", false, null),
        new(344, "DPR of Korea", "P5", "AS", 25, 44, "current", false, null),
        new(345, "Brunei Darussalam", "V8", "OC", 28, 54, "current", false, null),
        new(348, "Kuwait", "9K", "AS", 21, 39, "current", false, null),
        new(354, "Lebanon", "OD", "AS", 20, 39, "current", false, null),
        new(363, "Mongolia", "JT", "AS", 23, 32, "current", false, null),
        new(369, "Nepal", "9N", "AS", 22, 42, "current", false, null),
        new(370, "Oman", "A4", "AS", 21, 39, "current", false, null),
        new(372, "Pakistan", "AP", "AS", 21, 41, "current", false, null),
        new(375, "Philippines", "DU", "OC", 27, 50, "current", false, null),
        new(376, "Qatar", "A7", "AS", 21, 39, "current", false, null),
        new(378, "Saudi Arabia", "HZ", "AS", 21, 39, "current", false, null),
        new(379, "Seychelles", "S7", "AF", 39, 53, "current", false, null),
        new(381, "Singapore", "9V", "AS", 28, 54, "current", false, null),
        new(382, "Djibouti", "J2", "AF", 37, 48, "current", false, null),
        new(384, "Syria", "YK", "AS", 20, 39, "current", false, null),
        new(386, "Taiwan", "BV", "AS", 24, 44, "current", false, null),
        new(387, "Thailand", "HS", "AS", 26, 49, "current", false, null),
        new(390, "Turkey", "TA", "AS", 20, 39, "current", false, null),
        new(391, "United Arab Emirates", "A6", "AS", 21, 39, "current", false, null),
        new(400, "Algeria", "7X", "AF", 33, 37, "current", false, null),
        new(401, "Angola", "D2", "AF", 36, 52, "current", false, null),
        new(402, "Botswana", "A2", "AF", 38, 57, "current", false, null),
        new(404, "Burundi", "9U", "AF", 36, 52, "current", false, null),
        new(406, "Cameroon", "TJ", "AF", 36, 47, "current", false, null),
        new(408, "Central African Republic", "TL", "AF", 36, 47, "current", false, null),
        new(409, "Cape Verde", "D4", "AF", 35, 46, "current", false, null),
        new(410, "Chad", "TT", "AF", 36, 47, "current", false, null),
        new(411, "Comoros", "D6", "AF", 39, 53, "current", false, null),
        new(412, "Republic of the Congo", "TN", "AF", 36, 52, "current", false, null),
        new(414, "Dem. Rep. of the Congo", "9Q", "AF", 36, 52, "current", false, null),
        new(416, "Benin", "TY", "AF", 35, 46, "current", false, null),
        new(420, "Gabon", "TR", "AF", 36, 52, "current", false, null),
        new(422, "The Gambia", "C5", "AF", 35, 46, "current", false, null),
        new(424, "Ghana", "9G", "AF", 35, 46, "current", false, null),
        new(428, "Cote d'Ivoire", "TU", "AF", 35, 46, "current", false, null),
        new(430, "Kenya", "5Z", "AF", 37, 48, "current", false, null),
        new(432, "Lesotho", "7P", "AF", 38, 57, "current", false, null),
        new(434, "Liberia", "EL", "AF", 35, 46, "current", false, null),
        new(436, "Libya", "5A", "AF", 34, 38, "current", false, null),
        new(438, "Madagascar", "5R", "AF", 39, 53, "current", false, null),
        new(440, "Malawi", "7Q", "AF", 37, 53, "current", false, null),
        new(442, "Mali", "TZ", "AF", 35, 46, "current", false, null),
        new(444, "Mauritania", "5T", "AF", 35, 46, "current", false, null),
        new(446, "Morocco", "CN", "AF", 33, 37, "current", false, null),
        new(450, "Nigeria", "5N", "AF", 35, 46, "current", false, null),
        new(452, "Zimbabwe", "Z2", "AF", 38, 53, "current", false, null),
        new(453, "Reunion Island", "FR", "AF", 39, 53, "current", false, null),
        new(454, "Rwanda", "9X", "AF", 36, 52, "current", false, null),
        new(456, "Senegal", "6W", "AF", 35, 46, "current", false, null),
        new(458, "Sierra Leone", "9L", "AF", 35, 46, "current", false, null),
        new(460, "Rotuma Island", "3D2/R", "OC", 32, 56, "current", false, null),
        new(462, "South Africa", "ZS", "AF", 38, 57, "current", false, null),
        new(464, "Namibia", "V5", "AF", 38, 57, "current", false, null),
        new(466, "Sudan", "ST", "AF", 34, 48, "current", false, null),
        new(468, "Kingdom of Eswatini", "3DA", "AF", 38, 57, "current", false, null),
        new(470, "Tanzania", "5H", "AF", 37, 53, "current", false, null),
        new(474, "Tunisia", "3V", "AF", 33, 37, "current", false, null),
        new(478, "Egypt", "SU", "AF", 34, 38, "current", false, null),
        new(480, "Burkina Faso", "XT", "AF", 35, 46, "current", false, null),
        new(482, "Zambia", "9J", "AF", 36, 53, "current", false, null),
        new(483, "Togo", "5V", "AF", 35, 46, "current", false, null),
        new(489, "Conway Reef", "3D2/C", "OC", 32, 56, "current", false, null),
        new(490, "Banaba Island", "T33", "OC", 31, 65, "current", false, null),
        new(492, "Yemen", "7O", "AS", 21, 39, "current", false, null),
        new(497, "Croatia", "9A", "EU", 15, 28, "current", false, null),
        new(499, "Slovenia", "S5", "EU", 15, 28, "current", false, null),
        new(501, "Bosnia-Herzegovina", "E7", "EU", 15, 28, "current", false, null),
        new(502, "North Macedonia", "Z3", "EU", 15, 28, "current", false, null),
        new(503, "Czech Republic", "OK", "EU", 15, 28, "current", false, null),
        new(504, "Slovak Republic", "OM", "EU", 15, 28, "current", false, null),
        new(505, "Pratas Island", "BV9P", "AS", 24, 44, "current", false, null),
        new(506, "Scarborough Reef", "BS7", "AS", 27, 50, "current", false, null),
        new(507, "Temotu Province", "H40", "OC", 32, 51, "current", false, null),
        new(508, "Austral Islands", "FO/A", "OC", 32, 63, "current", false, null),
        new(509, "Marquesas Islands", "FO/M", "OC", 31, 63, "current", false, null),
        new(510, "Palestine", "E4", "AS", 20, 39, "current", false, null),
        new(511, "Timor - Leste", "4W", "OC", 28, 54, "current", false, null),
        new(512, "Chesterfield Islands", "FK/C", "OC", 30, 56, "current", false, null),
        new(513, "Ducie Island", "VP6/D", "OC", 32, 63, "current", false, null),
        new(514, "Montenegro", "4O", "EU", 15, 28, "current", false, null),
        new(515, "Swains Island", "KH8/S", "OC", 32, 62, "current", false, null),
        new(516, "St. Barthelemy", "FJ", "NA", 8, 11, "current", false, null),
        new(517, "Curacao", "PJ2", "SA", 9, 11, "current", false, null),
        new(518, "Sint Maarten", "PJ7", "NA", 8, 11, "current", false, null),
        new(519, "Saba & St. Eustatius", "PJ5", "NA", 8, 11, "current", false, null),
        new(520, "Bonaire", "PJ4", "SA", 9, 11, "current", false, null),
        new(521, "Republic of South Sudan", "Z8", "AF", 34, 48, "current", false, null),
        new(522, "Republic of Kosovo", "Z6", "EU", 15, 28, "current", false, null)
    ];

    /// <summary>
    /// Entities carrying status "deleted", the flag true and a year-month-day date string. They are
    /// reachable by code through Find and All but never through FindByName. Prefixes here can
    /// repeat current ones: OK appears for both Czechoslovakia and the Czech Republic, and PJ2 for
    /// both the Netherlands Antilles row and Curacao. Because no lookup in this class searches by
    /// prefix, these repeats do not collide.
    /// </summary>
    public static readonly DxccSeedRow[] Deleted =
    [
        new(488, "Czechoslovakia", "OK", "EU", 15, 28, "deleted", true, "1993-12-31"),
        new(229, "German Democratic Republic", "Y2", "EU", 14, 28, "deleted", true, "1990-10-03"),
        new(85, "Bonaire, Curacao (Neth Antilles)", "PJ2", "SA", 9, 11, "deleted", true, "2010-10-09"),
        new(151, "Malyj Vysotskij Island", "R1MV", "EU", 16, 29, "deleted", true, "2012-02-16")
    ];
}
