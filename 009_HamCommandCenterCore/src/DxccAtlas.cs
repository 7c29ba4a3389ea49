/*
 * Maps an amateur-radio callsign to a DXCC entity (prefix, name, continent, latitude, longitude)
 * without network access. Lookup tries CtyCatalog first, then the PortableIslands pairs via
 * TryPortableIsland, then rewrites slashed calls and scans ByLongestPrefix, a copy of Rows sorted
 * so longer prefixes are tried first. Every hit comes back as a DxccMatch flagged true, and a miss
 * as an empty entity flagged false. MatchPrefixOrName and AllEntities serve the country picker and
 * read only the embedded Rows, never the catalog or the island pairs. All fields here are static
 * readonly and are built once when the type initializes.
 */
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core;

/// <summary>
/// Country resolution for the Atlas map — callsign prefix → DXCC entity, centroid, and
/// continent, with no network access.
/// </summary>
/// <remarks>
/// A country resolves to latitude/longitude; the map shell projects that centroid itself.
/// The CTY.DAT atlas (<see cref="CtyCatalog"/>) is consulted first, then the rare-island
/// portable blocks, then the embedded longest-prefix table below.
/// </remarks>
public static class DxccAtlas
{
    // ── Embedded prefix table ──

    private static readonly DxccEntity[] Rows =
    {
        new("1A", "Sov. Mil. Order of Malta", "EU", 41.90, 12.45),
        new("3A", "Monaco", "EU", 43.73, 7.42),
        new("3B6", "Agalega & St. Brandon", "AF", -10.43, 56.68),
        new("3B8", "Mauritius", "AF", -20.30, 57.58),
        new("3B9", "Rodrigues", "AF", -19.72, 63.42),
        new("3C", "Equatorial Guinea", "AF", 1.70, 10.27),
        new("3D2", "Fiji", "OC", -18.14, 178.44),
        new("3DA", "eSwatini", "AF", -26.52, 31.47),
        new("3V", "Tunisia", "AF", 34.00, 9.00),
        new("3W", "Vietnam", "AS", 16.00, 108.00),
        new("3X", "Guinea", "AF", 10.00, -10.00),
        new("4J", "Azerbaijan", "AS", 40.40, 47.60),
        new("4L", "Georgia", "AS", 42.00, 43.50),
        new("4O", "Montenegro", "EU", 42.70, 19.30),
        new("4S", "Sri Lanka", "AS", 7.87, 80.77),
        new("4U1I", "ITU HQ", "EU", 46.22, 6.14),
        new("4U1U", "United Nations NY", "NA", 40.75, -73.97),
        new("4X", "Israel", "AS", 31.50, 34.75),
        new("5A", "Libya", "AF", 27.00, 17.00),
        new("5B", "Cyprus", "AS", 35.13, 33.43),
        new("5H", "Tanzania", "AF", -6.37, 34.89),
        new("5N", "Nigeria", "AF", 9.08, 8.68),
        new("5R", "Madagascar", "AF", -18.77, 46.87),
        new("5T", "Mauritania", "AF", 21.01, -10.94),
        new("5U", "Niger", "AF", 17.61, 8.08),
        new("5V", "Togo", "AF", 8.62, 0.82),
        new("5W", "Samoa", "OC", -13.76, -172.10),
        new("5X", "Uganda", "AF", 1.37, 32.29),
        new("5Z", "Kenya", "AF", -0.02, 37.91),
        new("6W", "Senegal", "AF", 14.50, -14.45),
        new("6Y", "Jamaica", "NA", 18.11, -77.30),
        new("7O", "Yemen", "AS", 15.55, 48.52),
        new("7P", "Lesotho", "AF", -29.61, 28.23),
        new("7Q", "Malawi", "AF", -13.25, 34.30),
        new("7X", "Algeria", "AF", 28.03, 1.66),
        new("8P", "Barbados", "NA", 13.19, -59.54),
        new("8Q", "Maldives", "AS", 3.20, 73.22),
        new("8R", "Guyana", "SA", 4.86, -58.93),
        new("9A", "Croatia", "EU", 45.10, 15.20),
        new("9G", "Ghana", "AF", 7.95, -1.02),
        new("9H", "Malta", "EU", 35.94, 14.38),
        new("9J", "Zambia", "AF", -13.13, 27.85),
        new("9K", "Kuwait", "AS", 29.31, 47.48),
        new("9L", "Sierra Leone", "AF", 8.46, -11.78),
        new("9M2", "West Malaysia", "AS", 4.21, 101.98),
        new("9M6", "East Malaysia", "OC", 5.42, 116.16),
        new("9N", "Nepal", "AS", 28.39, 84.12),
        new("9Q", "DR Congo", "AF", -4.04, 21.76),
        new("9V", "Singapore", "AS", 1.35, 103.82),
        new("9Y", "Trinidad & Tobago", "SA", 10.69, -61.22),
        new("A2", "Botswana", "AF", -22.33, 24.68),
        new("A3", "Tonga", "OC", -21.18, -175.20),
        new("A4", "Oman", "AS", 21.47, 55.98),
        new("A5", "Bhutan", "AS", 27.51, 90.43),
        new("A6", "United Arab Emirates", "AS", 23.42, 53.85),
        new("A7", "Qatar", "AS", 25.35, 51.18),
        new("A9", "Bahrain", "AS", 26.07, 50.55),
        new("AP", "Pakistan", "AS", 30.38, 69.35),
        new("BV", "Taiwan", "AS", 23.70, 120.96),
        new("BY", "China", "AS", 35.86, 104.20),
        new("C3", "Andorra", "EU", 42.55, 1.60),
        new("C5", "The Gambia", "AF", 13.44, -15.31),
        new("C6", "Bahamas", "NA", 25.03, -77.40),
        new("C9", "Mozambique", "AF", -18.67, 35.53),
        new("CE", "Chile", "SA", -35.68, -71.54),
        new("CE0Y", "Easter Island", "SA", -27.11, -109.35),
        new("CE0Z", "Juan Fernandez", "SA", -33.64, -78.84),
        new("CE0X", "San Felix & San Ambrosio", "SA", -26.29, -80.13),
        new("CE9", "Antarctica", "AN", -75.00, 0.00),
        new("CM", "Cuba", "NA", 21.52, -77.78),
        new("CN", "Morocco", "AF", 31.79, -7.09),
        new("CO", "Cuba", "NA", 21.52, -77.78),
        new("CP", "Bolivia", "SA", -16.29, -63.59),
        new("CT", "Portugal", "EU", 39.40, -8.22),
        new("CT3", "Madeira", "AF", 32.76, -16.96),
        new("CU", "Azores", "EU", 37.74, -25.68),
        new("CX", "Uruguay", "SA", -32.52, -55.77),
        new("D2", "Angola", "AF", -11.20, 17.87),
        new("D4", "Cape Verde", "AF", 16.00, -24.01),
        new("DL", "Germany", "EU", 51.17, 10.45),
        new("DA", "Germany", "EU", 51.17, 10.45),
        new("DB", "Germany", "EU", 51.17, 10.45),
        new("DC", "Germany", "EU", 51.17, 10.45),
        new("DD", "Germany", "EU", 51.17, 10.45),
        new("DE", "Germany", "EU", 51.17, 10.45),
        new("DF", "Germany", "EU", 51.17, 10.45),
        new("DG", "Germany", "EU", 51.17, 10.45),
        new("DH", "Germany", "EU", 51.17, 10.45),
        new("DJ", "Germany", "EU", 51.17, 10.45),
        new("DK", "Germany", "EU", 51.17, 10.45),
        new("DM", "Germany", "EU", 51.17, 10.45),
        new("DU", "Philippines", "OC", 12.88, 121.77),
        new("E5", "South Cook Islands", "OC", -21.24, -159.78),
        new("E6", "Niue", "OC", -19.05, -169.87),
        new("E7", "Bosnia-Herzegovina", "EU", 43.92, 17.68),
        new("EA", "Spain", "EU", 40.46, -3.75),
        new("EA6", "Balearic Islands", "EU", 39.70, 3.02),
        new("EA8", "Canary Islands", "AF", 28.29, -16.63),
        new("EA9", "Ceuta & Melilla", "AF", 35.89, -5.32),
        new("EI", "Ireland", "EU", 53.14, -7.69),
        new("EK", "Armenia", "AS", 40.07, 45.04),
        new("EL", "Liberia", "AF", 6.43, -9.43),
        new("EP", "Iran", "AS", 32.43, 53.69),
        new("ER", "Moldova", "EU", 47.41, 28.37),
        new("ES", "Estonia", "EU", 58.60, 25.01),
        new("ET", "Ethiopia", "AF", 9.15, 40.49),
        new("EU", "Belarus", "EU", 53.71, 27.95),
        new("EX", "Kyrgyzstan", "AS", 41.20, 74.77),
        new("EY", "Tajikistan", "AS", 38.86, 71.28),
        new("EZ", "Turkmenistan", "AS", 38.97, 59.56),
        new("F", "France", "EU", 46.23, 2.21),
        new("FG", "Guadeloupe", "NA", 16.27, -61.55),
        new("FH", "Mayotte", "AF", -12.83, 45.17),
        new("FJ", "Saint Barthelemy", "NA", 17.90, -62.83),
        new("FK", "New Caledonia", "OC", -21.30, 165.37),
        new("FM", "Martinique", "NA", 14.64, -61.02),
        new("FO", "French Polynesia", "OC", -17.68, -149.41),
        new("FP", "St. Pierre & Miquelon", "NA", 46.88, -56.32),
        new("FR", "Reunion", "AF", -21.12, 55.54),
        new("FS", "Saint Martin", "NA", 18.07, -63.05),
        new("FT8W", "Crozet Island", "AF", -46.43, 51.86),
        new("FT8X", "Kerguelen", "AF", -49.35, 70.22),
        new("FT8Z", "Amsterdam & St. Paul", "AF", -37.85, 77.53),
        new("FT", "French Southern Territories", "AF", -49.28, 69.35),
        new("FW", "Wallis & Futuna", "OC", -13.77, -177.16),
        new("FY", "French Guiana", "SA", 3.93, -53.13),
        new("G", "England", "EU", 52.36, -1.17),
        new("GD", "Isle of Man", "EU", 54.24, -4.55),
        new("GI", "Northern Ireland", "EU", 54.79, -6.49),
        new("GJ", "Jersey", "EU", 49.21, -2.13),
        new("GM", "Scotland", "EU", 56.49, -4.20),
        new("GU", "Guernsey", "EU", 49.47, -2.59),
        new("GW", "Wales", "EU", 52.13, -3.78),
        new("H4", "Solomon Islands", "OC", -9.65, 160.16),
        new("HA", "Hungary", "EU", 47.16, 19.50),
        new("HB", "Switzerland", "EU", 46.82, 8.23),
        new("HB0", "Liechtenstein", "EU", 47.17, 9.56),
        new("HC", "Ecuador", "SA", -1.83, -78.18),
        new("HC8", "Galapagos", "SA", -0.95, -90.97),
        new("HH", "Haiti", "NA", 18.97, -72.29),
        new("HI", "Dominican Republic", "NA", 18.74, -70.16),
        new("HK", "Colombia", "SA", 4.57, -74.30),
        new("HK0", "San Andres & Providencia", "NA", 12.58, -81.70),
        new("HL", "Republic of Korea", "AS", 35.91, 127.77),
        new("HP", "Panama", "NA", 8.54, -80.78),
        new("HR", "Honduras", "NA", 15.20, -86.24),
        new("HS", "Thailand", "AS", 15.87, 100.99),
        new("HV", "Vatican", "EU", 41.90, 12.45),
        new("HZ", "Saudi Arabia", "AS", 23.89, 45.08),
        new("I", "Italy", "EU", 41.87, 12.57),
        new("IS", "Sardinia", "EU", 40.12, 9.01),
        new("J2", "Djibouti", "AF", 11.83, 42.59),
        new("J3", "Grenada", "NA", 12.26, -61.60),
        new("J5", "Guinea-Bissau", "AF", 11.80, -15.18),
        new("J6", "St. Lucia", "NA", 13.91, -60.98),
        new("J7", "Dominica", "NA", 15.41, -61.37),
        new("J8", "St. Vincent", "NA", 12.98, -61.29),
        new("JA", "Japan", "AS", 36.20, 138.25),
        new("JD1", "Ogasawara", "AS", 27.07, 142.21),
        new("JT", "Mongolia", "AS", 46.86, 103.85),
        new("JW", "Svalbard", "EU", 78.22, 15.65),
        new("JX", "Jan Mayen", "EU", 71.03, -8.29),
        new("JY", "Jordan", "AS", 30.59, 36.24),
        new("K", "United States", "NA", 39.83, -98.58),
        new("KG4", "Guantanamo Bay", "NA", 19.91, -75.15),
        new("KH0", "Mariana Islands", "OC", 15.19, 145.75),
        new("KH1", "Baker & Howland", "OC", 0.19, -176.48),
        new("KH2", "Guam", "OC", 13.44, 144.79),
        new("KH3", "Johnston Island", "OC", 16.73, -169.53),
        new("KH4", "Midway Island", "OC", 28.21, -177.38),
        new("KH5K", "Kingman Reef", "OC", 6.38, -162.42),
        new("KH5", "Palmyra & Jarvis", "OC", 5.88, -162.08),
        new("KH6", "Hawaii", "OC", 19.90, -155.58),
        new("KH7K", "Kure Island", "OC", 28.39, -178.29),
        new("KH8", "American Samoa", "OC", -14.27, -170.13),
        new("KH9", "Wake Island", "OC", 19.28, 166.65),
        new("KL", "Alaska", "NA", 64.20, -153.37),
        new("KP1", "Navassa Island", "NA", 18.40, -75.01),
        new("KP2", "US Virgin Islands", "NA", 18.34, -64.90),
        new("KP4", "Puerto Rico", "NA", 18.22, -66.59),
        new("KP5", "Desecheo Island", "NA", 18.39, -67.48),
        new("LA", "Norway", "EU", 60.47, 8.47),
        new("LU", "Argentina", "SA", -38.42, -63.62),
        new("LX", "Luxembourg", "EU", 49.82, 6.13),
        new("LY", "Lithuania", "EU", 55.17, 23.88),
        new("LZ", "Bulgaria", "EU", 42.73, 25.49),
        new("OA", "Peru", "SA", -9.19, -75.02),
        new("OD", "Lebanon", "AS", 33.85, 35.86),
        new("OE", "Austria", "EU", 47.52, 14.55),
        new("OH", "Finland", "EU", 61.92, 25.75),
        new("OH0", "Aland Islands", "EU", 60.18, 20.37),
        new("OJ0", "Market Reef", "EU", 60.30, 19.13),
        new("OK", "Czech Republic", "EU", 49.82, 15.47),
        new("OM", "Slovakia", "EU", 48.67, 19.70),
        new("ON", "Belgium", "EU", 50.50, 4.47),
        new("OX", "Greenland", "NA", 71.71, -42.60),
        new("OY", "Faroe Islands", "EU", 61.89, -6.91),
        new("OZ", "Denmark", "EU", 56.26, 9.50),
        new("P2", "Papua New Guinea", "OC", -6.31, 143.96),
        new("P4", "Aruba", "SA", 12.52, -69.97),
        new("P5", "DPRK", "AS", 40.34, 127.24),
        new("PA", "Netherlands", "EU", 52.13, 5.29),
        new("PJ2", "Curacao", "SA", 12.17, -68.99),
        new("PJ4", "Bonaire", "SA", 12.20, -68.26),
        new("PJ5", "Saba & St. Eustatius", "NA", 17.49, -62.98),
        new("PJ7", "Sint Maarten", "NA", 18.04, -63.07),
        new("PP", "Brazil", "SA", -14.24, -51.93),
        new("PR", "Brazil", "SA", -14.24, -51.93),
        new("PS", "Brazil", "SA", -14.24, -51.93),
        new("PT", "Brazil", "SA", -14.24, -51.93),
        new("PU", "Brazil", "SA", -14.24, -51.93),
        new("PY", "Brazil", "SA", -14.24, -51.93),
        new("PZ", "Suriname", "SA", 3.92, -56.03),
        new("S0", "Western Sahara", "AF", 24.22, -13.94),
        new("S2", "Bangladesh", "AS", 23.68, 90.36),
        new("S5", "Slovenia", "EU", 46.15, 14.99),
        new("S7", "Seychelles", "AF", -4.68, 55.49),
        new("S9", "Sao Tome & Principe", "AF", 0.19, 6.61),
        new("SM", "Sweden", "EU", 60.13, 18.64),
        new("SP", "Poland", "EU", 51.92, 19.15),
        new("ST", "Sudan", "AF", 12.86, 30.22),
        new("SU", "Egypt", "AF", 26.82, 30.80),
        new("SV", "Greece", "EU", 39.07, 21.82),
        new("SV5", "Dodecanese", "EU", 36.43, 28.22),
        new("SV9", "Crete", "EU", 35.24, 24.81),
        new("T2", "Tuvalu", "OC", -7.11, 177.65),
        new("T30", "Western Kiribati", "OC", 1.45, 173.00),
        new("T31", "Central Kiribati", "OC", -2.83, -171.67),
        new("T32", "Eastern Kiribati", "OC", 1.87, -157.43),
        new("T7", "San Marino", "EU", 43.94, 12.46),
        new("T8", "Palau", "OC", 7.51, 134.58),
        new("TA", "Turkey", "AS", 38.96, 35.24),
        new("TF", "Iceland", "EU", 64.96, -19.02),
        new("TG", "Guatemala", "NA", 15.78, -90.23),
        new("TI", "Costa Rica", "NA", 9.75, -83.75),
        new("TJ", "Cameroon", "AF", 7.37, 12.35),
        new("TK", "Corsica", "EU", 42.16, 9.08),
        new("TL", "Central African Republic", "AF", 6.61, 20.94),
        new("TN", "Republic of the Congo", "AF", -0.23, 15.83),
        new("TR", "Gabon", "AF", -0.80, 11.61),
        new("TT", "Chad", "AF", 15.45, 18.73),
        new("TU", "Cote d'Ivoire", "AF", 7.54, -5.55),
        new("TY", "Benin", "AF", 9.31, 2.32),
        new("TZ", "Mali", "AF", 17.57, -4.00),
        new("UA", "European Russia", "EU", 55.75, 37.62),
        new("UA0", "Asiatic Russia", "AS", 61.52, 105.32),
        new("UA9", "Asiatic Russia", "AS", 56.84, 60.65),
        new("UK", "Uzbekistan", "AS", 41.38, 64.59),
        new("UN", "Kazakhstan", "AS", 48.02, 66.92),
        new("UR", "Ukraine", "EU", 48.38, 31.17),
        new("V2", "Antigua & Barbuda", "NA", 17.06, -61.80),
        new("V3", "Belize", "NA", 17.19, -88.50),
        new("V4", "St. Kitts & Nevis", "NA", 17.36, -62.78),
        new("V5", "Namibia", "AF", -22.96, 18.49),
        new("V6", "Micronesia", "OC", 7.43, 150.55),
        new("V7", "Marshall Islands", "OC", 7.13, 171.18),
        new("V8", "Brunei", "OC", 4.54, 114.73),
        new("VE", "Canada", "NA", 56.13, -106.35),
        new("VK", "Australia", "OC", -25.27, 133.78),
        new("VK0", "Macquarie / Heard", "OC", -54.62, 158.86),
        new("VK9C", "Cocos (Keeling)", "OC", -12.16, 96.87),
        new("VK9L", "Lord Howe Island", "OC", -31.55, 159.08),
        new("VK9M", "Mellish Reef", "OC", -17.40, 155.90),
        new("VK9N", "Norfolk Island", "OC", -29.03, 167.95),
        new("VK9W", "Willis Island", "OC", -16.29, 149.96),
        new("VK9X", "Christmas Island", "OC", -10.49, 105.63),
        new("VK9", "Australian Islands", "OC", -29.03, 167.95),
        new("VP2E", "Anguilla", "NA", 18.22, -63.07),
        new("VP2M", "Montserrat", "NA", 16.74, -62.19),
        new("VP2V", "British Virgin Islands", "NA", 18.42, -64.64),
        new("VP5", "Turks & Caicos", "NA", 21.69, -71.80),
        new("VP6", "Pitcairn", "OC", -25.07, -130.10),
        new("VP8", "Falkland Islands", "SA", -51.80, -59.52),
        new("VP9", "Bermuda", "NA", 32.32, -64.76),
        new("VQ9", "Chagos", "AF", -7.32, 72.42),
        new("VR", "Hong Kong", "AS", 22.32, 114.17),
        new("VU", "India", "AS", 20.59, 78.96),
        new("VU7", "Lakshadweep", "AS", 10.57, 72.64),
        new("XE", "Mexico", "NA", 23.63, -102.55),
        new("XT", "Burkina Faso", "AF", 12.24, -1.56),
        new("XU", "Cambodia", "AS", 12.57, 104.99),
        new("XW", "Laos", "AS", 19.86, 102.50),
        new("XX9", "Macao", "AS", 22.20, 113.54),
        new("XZ", "Myanmar", "AS", 21.91, 95.96),
        new("YA", "Afghanistan", "AS", 33.94, 67.71),
        new("YB", "Indonesia", "OC", -0.79, 113.92),
        new("YI", "Iraq", "AS", 33.22, 43.68),
        new("YJ", "Vanuatu", "OC", -15.38, 166.96),
        new("YK", "Syria", "AS", 34.80, 39.00),
        new("YL", "Latvia", "EU", 56.88, 24.60),
        new("YN", "Nicaragua", "NA", 12.87, -85.21),
        new("YO", "Romania", "EU", 45.94, 24.97),
        new("YS", "El Salvador", "NA", 13.79, -88.90),
        new("YU", "Serbia", "EU", 44.02, 21.01),
        new("YV", "Venezuela", "SA", 6.42, -66.59),
        new("Z2", "Zimbabwe", "AF", -19.02, 29.15),
        new("Z3", "North Macedonia", "EU", 41.61, 21.75),
        new("Z8", "South Sudan", "AF", 6.88, 31.31),
        new("ZA", "Albania", "EU", 41.15, 20.17),
        new("ZB", "Gibraltar", "EU", 36.14, -5.35),
        new("ZC4", "UK Bases Cyprus", "AS", 34.60, 32.98),
        new("ZD7", "St. Helena", "AF", -15.97, -5.72),
        new("ZD8", "Ascension", "AF", -7.94, -14.36),
        new("ZD9", "Tristan da Cunha", "AF", -37.11, -12.28),
        new("ZF", "Cayman Islands", "NA", 19.51, -80.57),
        new("ZK3", "Tokelau", "OC", -9.20, -171.85),
        new("ZL", "New Zealand", "OC", -40.90, 174.89),
        new("ZL7", "Chatham Islands", "OC", -43.96, -176.51),
        new("ZL8", "Kermadec", "OC", -29.25, -177.92),
        new("ZL9", "New Zealand Subantarctic", "OC", -50.83, 166.00),
        new("ZP", "Paraguay", "SA", -23.44, -58.44),
        new("ZS", "South Africa", "AF", -30.56, 22.94),
        // ── Further licensing blocks:
        //    W/N/AA-AK → United States, VA/VO/VY → Canada, M/2E → England.
        new("W", "United States", "NA", 39.83, -98.58),
        new("N", "United States", "NA", 39.83, -98.58),
        new("AA", "United States", "NA", 39.83, -98.58),
        new("AB", "United States", "NA", 39.83, -98.58),
        new("AC", "United States", "NA", 39.83, -98.58),
        new("AD", "United States", "NA", 39.83, -98.58),
        new("AE", "United States", "NA", 39.83, -98.58),
        new("AF", "United States", "NA", 39.83, -98.58),
        new("AG", "United States", "NA", 39.83, -98.58),
        new("AI", "United States", "NA", 39.83, -98.58),
        new("AJ", "United States", "NA", 39.83, -98.58),
        new("AK", "United States", "NA", 39.83, -98.58),
        new("VA", "Canada", "NA", 56.13, -106.35),
        new("VO", "Canada", "NA", 53.14, -57.66),
        new("VY", "Canada", "NA", 62.40, -96.80),
        new("M", "England", "EU", 52.36, -1.17),
        new("2E", "England", "EU", 52.36, -1.17),
        new("2M", "Scotland", "EU", 56.49, -4.20),
        new("2W", "Wales", "EU", 52.13, -3.78),
        new("RA", "European Russia", "EU", 55.75, 37.62),
        new("R", "European Russia", "EU", 55.75, 37.62),
        new("UA9", "Asiatic Russia", "AS", 56.84, 60.65),
    };

    /// <summary>
    /// Built from Rows during type initialization, so this field must stay declared after Rows:
    /// static initializers run in textual order, and above it Rows would still be null.
    /// OrderByDescending is a stable sort, so rows with the same prefix length keep their table
    /// order. Longest-first order turns a plain first-match scan into longest-prefix matching: a
    /// call starting KH6 meets the three-character KH6 (Hawaii) before the one-character K (United
    /// States). Several prefixes may share one country (DA through DM for Germany), and the two UA9
    /// rows are identical, so whichever is reached first gives the same result.
    /// </summary>
    private static readonly DxccEntity[] ByLongestPrefix = Rows
        .OrderByDescending(r => r.Prefix.Length)
        .ToArray();

    private static readonly string[] PortableSuffixes =
        ["P", "M", "QRP", "LH", "A", "B", "QRO"];

    /// <summary>
    /// Rare-island blocks: a call whose leading part starts with the block prefix and whose
    /// trailing part is the single-letter island code (e.g. <c>VP8/G</c>) resolves to the island.
    /// </summary>
    private static readonly (string Block, string IslandHome, DxccEntity Entity)[] PortableIslands =
    [
        ("VP8", "G", new DxccEntity("VP8G", "South Georgia", "SA", -54.28, -36.51)),
        ("VP8", "O", new DxccEntity("VP8O", "South Orkney Islands", "SA", -60.60, -45.50)),
        ("VP8", "H", new DxccEntity("VP8H", "South Shetland Islands", "SA", -62.00, -58.00)),
        ("VP8", "S", new DxccEntity("VP8S", "South Sandwich Islands", "SA", -57.75, -26.50)),
        ("HK0", "M", new DxccEntity("HK0M", "Malpelo Island", "SA", 4.00, -81.61)),
        ("3D2", "C", new DxccEntity("3D2C", "Conway Reef", "OC", -21.37, 174.64)),
        ("3D2", "R", new DxccEntity("3D2R", "Rotuma Island", "OC", -12.50, 177.07)),
        ("FO", "A", new DxccEntity("FOA", "Austral Islands", "OC", -23.37, -149.48)),
        ("FO", "M", new DxccEntity("FOM", "Marquesas Islands", "OC", -9.00, -139.50)),
        ("FO", "C", new DxccEntity("FOC", "Clipperton Island", "NA", 10.30, -109.22)),
        ("E5", "N", new DxccEntity("E5N", "North Cook Islands", "OC", -10.88, -165.83)),
        ("JD1", "M", new DxccEntity("JD1M", "Minami Torishima", "OC", 24.28, 153.98)),
        ("VK0", "H", new DxccEntity("VK0H", "Heard Island", "AF", -53.10, 73.51)),
        ("VK0", "M", new DxccEntity("VK0M", "Macquarie Island", "OC", -54.62, 158.86)),
    ];

    /// <summary>Canonical form of a callsign.</summary>
    public static string CanonicalCall(string raw) => Callsign.Canonical(raw);

    /// <summary>
    /// Resolves a callsign. Resolution order:
    /// <list type="number">
    ///   <item>CTY.DAT atlas (<see cref="CtyCatalog"/>);</item>
    ///   <item>explicit <see cref="PortableIslands"/> blocks;</item>
    ///   <item>embedded longest-prefix table, also while the atlas is not loaded.</item>
    /// </list>
    /// </summary>
    public static DxccMatch Lookup(string callsign)
    {
        // The catalog gets the raw, untrimmed input. Any hit it reports is returned as-is, and the
        // island pairs and embedded table are reached only when it reports no hit.
        if (CtyCatalog.TryLookup(callsign, out var ctyHit))
            return new DxccMatch(ctyHit, true);

        // Uppercasing is required by what follows. Island letters are compared with == and
        // prefixes with ordinal StartsWith, and both are case-sensitive, so a lowercase "vp8/g"
        // would otherwise miss.
        string call = callsign.Trim().ToUpperInvariant();
        // Island pairs are tried before the slash handling below. That handling keeps only the
        // leading part, and it would turn "VP8/G" into "VP80AA", a plain Falkland Islands hit.
        if (TryPortableIsland(call, out var island))
            return new DxccMatch(island, true);

        // A slashed call carries a prefix and a home call in either order, and this block decides
        // which side names the location.
        if (call.Contains('/'))
        {
            // RemoveEmptyEntries drops blanks left by doubled or trailing slashes. So "K1XYZ/"
            // yields one part, skips the branch below, and leaves call as the uppercased input.
            var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                // Only the first segment is tested as a location prefix; segments after the second
                // play no part.
                string base1 = parts[0];

                // The leading segment counts as a portable prefix when it has at most four
                // characters, contains a digit, and is shorter than the second segment. For
                // "VP2E/K1XYZ": 4 characters, digit 2, 4 < 5, so it qualifies. For "K1XYZ/P" the
                // leading part has five characters and is rejected.
                bool baseIsPortable = base1.Length <= 4
                    && base1.Any(char.IsDigit)
                    && base1.Length < parts[1].Length;

                // && binds tighter than ||, so the test reads portable OR (at most three
                // characters starting with a letter). A chosen prefix gets "0AA" appended so it
                // looks like a full call for the prefix scan. "DL/K1XYZ": DL has no digit, but it
                // is two characters starting with a letter, so call becomes "DL0AA" and resolves
                // to Germany. "VP2E/K1XYZ" becomes "VP2E0AA", which is Anguilla. Otherwise the
                // whole original input goes through CanonicalCall.
                call = baseIsPortable || base1.Length <= 3 && char.IsLetter(base1[0])
                    ? base1 + "0AA"
                    : CanonicalCall(callsign);
            }
        }
        else
        {
            // The uppercased copy is discarded here; the scan sees whatever Callsign.Canonical
            // makes of the original input.
            call = CanonicalCall(callsign);
        }

        // The first hit wins, and because of the sort it is the longest matching prefix. A call
        // beginning VK9X is tested against VK9X (Christmas Island) before VK9 and VK.
        foreach (var entity in ByLongestPrefix)
        {
            // Ordinal comparison means call must already be uppercase to match, and every prefix
            // in the table is written in uppercase.
            if (call.StartsWith(entity.Prefix, StringComparison.Ordinal))
                return new DxccMatch(entity, true);
        }

        // No prefix matched, so this returns a placeholder with empty strings and 0,0 coordinates,
        // flagged false. The flag, not the coordinates, is what tells a caller there was no match.
        return new DxccMatch(new DxccEntity("", "", "", 0d, 0d), false);
    }

    /// <summary>
    /// Token → entity for the Atlas country picker: either an exact prefix or the country
    /// name (case-insensitive).
    /// </summary>
    public static DxccEntity? MatchPrefixOrName(string token)
    {
        // Null becomes empty before trimming, so null, empty and blank tokens all return null
        // without any scan.
        token = (token ?? "").Trim();
        if (token.Length == 0) return null;

        // Prefixes are compared uppercase and ordinal, so "dl" finds the DL row. Catalog and
        // island-pair entries are not searched by this method.
        string upper = token.ToUpperInvariant();
        // This is exact equality, not StartsWith: "DLX" matches no prefix and falls through to the
        // name search. A token that is both a prefix and a name resolves as the prefix.
        foreach (var r in ByLongestPrefix)
            if (r.Prefix.Equals(upper, StringComparison.Ordinal)) return r;

        // The name search keeps table order, so a name shared by several rows returns the first:
        // "germany" gives the DL row and "brazil" the PP row. Case is ignored, but otherwise names
        // must match exactly. "South Georgia" returns null because it exists only in the island
        // pairs.
        foreach (var r in Rows)
            if (r.Name.Equals(token, StringComparison.OrdinalIgnoreCase)) return r;

        // Neither an exact prefix nor an exact country name matched.
        return null;
    }

    /// <summary>
    /// Entity catalogue for the picker: the embedded rows, one per country name.
    /// </summary>
    public static IReadOnlyList<DxccEntity> AllEntities()
    {
        // The comparison is ordinal and case-sensitive on Name. Repeated countries in Rows are
        // spelled identically, so each distinct name appears once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<DxccEntity>();
        // HashSet.Add returns false for a name already seen, so the first row per name is kept, in
        // table order. Canada is represented by VE with its 56.13, -106.35 centroid, and the VO
        // row with its different centroid is dropped. Island-pair entities are never included.
        foreach (var r in Rows)
            if (seen.Add(r.Name)) list.Add(r);

        // A new list is built on every call.
        return list;
    }

    /// <summary>
    /// Expects call already trimmed and uppercased by Lookup. It matches when the first slash
    /// segment starts with a block prefix and the last segment equals that pair's island letter
    /// exactly.
    /// </summary>
    private static bool TryPortableIsland(string call, out DxccEntity entity)
    {
        // An out parameter must be assigned on every path, and this empty placeholder is what a
        // caller holds when the method returns false.
        entity = new DxccEntity("", "", "", 0d, 0d);
        // A call without a slash can never name an island.
        if (!call.Contains('/')) return false;

        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A single non-empty segment, as in "VP8/" or "/G", cannot pair a block with an island
        // letter.
        if (parts.Length < 2) return false;

        string leading = parts[0];
        // The block is read from the first segment and the island letter from the last; any
        // segments in between are ignored.
        string trailing = parts[^1];

        // Pairs are tried in table order and the first match returns. No block is a prefix of
        // another and no block repeats a letter, so at most one pair can match a given call.
        foreach (var (block, homeChar, found) in PortableIslands)
        {
            // StartsWith lets a longer leading part qualify, so "VP8XY/G" resolves to South
            // Georgia just as "VP8/G" does. The trailing part must be exactly the letter, so
            // "VP8/GA" matches nothing here.
            if (leading.StartsWith(block, StringComparison.Ordinal)
                && trailing == homeChar)
            {
                entity = found;
                return true;
            }
        }

        // No pair matched, so entity keeps the placeholder and Lookup goes on to the slash
        // handling and prefix table.
        return false;
    }
}
