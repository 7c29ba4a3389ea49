using System.Globalization;
using System.Text.RegularExpressions;

namespace SentinelLogBook.Core.Catalog;

/// <summary>
/// Mapeo indicativo → DXCC a partir de la tabla de prefijos de DxccSeed, con indicativos
/// fijos, ventanas de fecha de la CTY y sufijos de operador. Genera DXCC, continente y
/// zonas CQ/ITU.
/// </summary>
public static class DxccMapper
{
    private static readonly Regex BandMobile = new("^M\\d+$", RegexOptions.CultureInvariant);
    private static readonly HashSet<string> OperatorSuffixes = new(StringComparer.Ordinal)
        { "P", "M", "AM", "MM", "QRP", "LH", "A" };

    /// <summary>Indicativos con entidad fija, que ganan al mapa de prefijos.</summary>
    private static readonly Dictionary<string, DxccDecision> Exact = new(StringComparer.Ordinal)
    {
        ["AH6FF"] = From(291, "exception"), ["KP2BH"] = From(285, "exception"),
        ["FO0FR"] = From(509, "exception"), ["FO5QS"] = From(175, "exception"),
        ["R1MVI"] = From(151, "exception"), ["HK0RMR"] = From(216, "exception"),
        ["N5KPK"] = From(291, "exception"), ["3D2AG/P"] = From(460, "exception"),
        ["VP6A"] = From(513, "exception"), ["VK9DX"] = From(189, "exception"),
        ["D1AO"] = DxccDecision.Banned("invalid"), ["D1CTT"] = DxccDecision.Banned("invalid"),
        ["VP2DX"] = DxccDecision.None with { Source = "unmapped" },
    };

    /// <summary>
    /// Prefijos que se añaden a la tabla de DxccSeed. <c>DxccSeed.Find(adif)</c> pone la fila.
    /// </summary>
    private static readonly (string Prefix, int Adif)[] ExtraPrefixes =
    {
        ("AH6", 110), ("NH6", 110), ("WH6", 110), ("AH7", 110), ("NH7", 110), ("WH7", 110),
        ("KH7", 110), ("AL7", 6), ("NL7", 6), ("WL7", 6), ("NL", 6), ("WL", 6),
        ("KP4", 202), ("KP3", 202), ("WP4", 202), ("WP3", 202), ("NP4", 202), ("NP3", 202),
        ("KP2", 285), ("NP2", 285), ("WP2", 285), ("KH2", 103), ("AH2", 103), ("NH2", 103),
        ("WH2", 103), ("KG6", 103), ("GM", 279), ("MM", 279), ("2M", 279), ("GW", 294),
        ("MW", 294), ("2W", 294), ("GI", 265), ("MI", 265), ("2I", 265), ("GD", 114),
        ("MD", 114), ("2D", 114), ("GU", 106), ("MU", 106), ("2U", 106), ("GJ", 122),
        ("MJ", 122), ("2J", 122), ("UA0", 15), ("RA0", 15), ("R0", 15), ("LU1Z", 13),
        ("HK0", 216), ("ZK1", 234), ("R1MV", 151), ("W", 291), ("N", 291), ("AA", 291),
        ("AB", 291), ("AC", 291), ("AD", 291), ("AE", 291), ("AF", 291), ("AG", 291),
        ("AI", 291), ("AJ", 291), ("AK", 291), ("AL", 291),
    };

    // Tabla de prefijos de DxccSeed más los prefijos extra, los más largos primero. El
    // desempate ante empate de longitud lo lleva el orden estable (se construye una vez).
    private static readonly Lazy<List<(string Prefix, DxccSeedRow Row)>> Prefixes = new(Build);

    // Antes del 2010-10-10, PJ2 pertenecía a las Antillas Neerlandesas.
    private static readonly DateOnly Pj2Split = new(2010, 10, 10);

    public static DxccDecision Decide(
        string callsign,
        DateTimeOffset? at = null,
        IReadOnlyList<CtyCallWindow>? callWindows = null,
        IReadOnlyList<CtyPrefixWindow>? prefixWindows = null)
    {
        // Underscores are treated as slashes, so "K1ABC_P" is parsed the same as "K1ABC/P". A null
        // or blank callsign yields None.
        var raw = (callsign ?? "").Trim().ToUpperInvariant().Replace('_', '/');
        if (raw.Length == 0)
        {
            return DxccDecision.None;
        }

        // The exact table is checked against the whole call before any suffix is stripped, which
        // is why keys such as "3D2AG/P" can hit. It also runs ahead of the maritime check, so an
        // exact key ending in /MM would still win.
        if (Exact.TryGetValue(raw, out var exact))
        {
            return exact;
        }

        // Only a compound call counts as maritime. A bare "MM" has a single piece and falls
        // through to prefix matching.
        if (IsMaritimeMobile(raw))
        {
            return DxccDecision.None with { Source = "maritime" };
        }

        // This is the second exact lookup, on the stripped piece, so "AH6FF/P" reaches the AH6FF
        // entry.
        var token = MappingCall(raw);
        if (token.Length > 0 && Exact.TryGetValue(token, out exact))
        {
            return exact;
        }

        // Una ventana de indicativo de la CTY (llamada entera o efectiva, dentro de su
        // intervalo) gana a las reglas de D1, VP2, KG4 y al mapa de prefijos.
        var callWindow = MatchCallWindow(raw, token, at, callWindows);
        // A matching CTY call window returns before the D1, VP2 and KG4 rules, so it can rescue a
        // call those rules would reject.
        if (callWindow is { } effectiveCall)
        {
            return effectiveCall;
        }

        // D1 seguido de una letra no es un indicativo válido.
        if (token.StartsWith("D1", StringComparison.Ordinal)
            && token.Length >= 3
            && !char.IsDigit(token[2]))
        {
            // Example: "D1AB" is banned, while "D1" and "D12" pass through to prefix matching.
            return DxccDecision.Banned("invalid");
        }

        // VP2 fuera de VP2E, VP2M y VP2V no tiene entidad propia.
        if (token.StartsWith("VP2", StringComparison.Ordinal)
            && token.Length >= 4 && token[3] is not ('E' or 'M' or 'V'))
        {
            // Example: "VP2A" is unmapped, "VP2E..." continues, and a bare "VP2" (length 3) also
            // continues.
            return DxccDecision.None with { Source = "unmapped" };
        }

        // KG4 con un sufijo que no sea de dos letras es de EE. UU., no de Guantánamo.
        if (token.StartsWith("KG4", StringComparison.Ordinal) && token.Length > 3)
        {
            // Example: "KG4AB" (two letters) falls through to prefix matching, while "KG4ABC" and
            // "KG4A1" become 291 "kg4-usa".
            var suffix = token[3..];
            if (suffix.Length != 2 || !suffix.All(char.IsLetter))
            {
                return From(291, "kg4-usa");
            }
        }

        // Coincidencia más **larga** (no la primera): "VP2V" debe casar VP2V y no VP2.
        var pfx = MatchPrefix(token, at);
        // The prefix is matched on the stripped piece first. The full call is tried only when
        // stripping changed it and the piece found nothing.
        var prf = pfx ?? (token == raw ? null : MatchPrefix(raw, at));
        var effect = MatchPrefixWindow(token, at, prefixWindows)
            ?? (token == raw ? null : MatchPrefixWindow(raw, at, prefixWindows));

        // Una ventana de prefijo de la CTY gana solo si es más larga que el prefijo
        // encontrado en la tabla.
        if (effect is { } ctyEffective && (prf is null || ctyEffective.Length > prf.Value.Length))
        {
            return From(ctyEffective.Adif, "cty");
        }

        if (prf is { Row: var row })
        {
            // PJ2: indicativos PJ2 emitidos antes de 2010.
            var source = row.Adif == 85 && token.StartsWith("PJ2", StringComparison.Ordinal)
                ? "pj2" : "prefix";
            return From(row.Adif, source);
        }

        // Nothing matched. None leaves Adif null, so ApplyTo takes the unmapped branch.
        return DxccDecision.None;
    }

    /// <summary>
    /// Aplica la decisión a los campos ADIF de un QSO. Un DXCC usable que ya coincide solo
    /// se completa; uno distinto solo se pisa si <see cref="ShouldReplaceFilled"/> lo
    /// permite; uno vacío o inutilizable lo fija el mapa.
    /// </summary>
    public static void ApplyTo(IDictionary<string, string> fields, DxccDecision decision)
    {
        // Invalid and maritime both clear DXCC and COUNTRY but leave CONT, CQZ and ITUZ as they
        // were.
        if (decision.Invalid)
        {
            // La entrada es basura: se anula también lo que vino escrito en el ADIF.
            fields["DXCC"] = "";
            fields["COUNTRY"] = "";
            fields["APP_SENTINEL_DXCC"] = "invalid";
            return;
        }
        if (decision.Source == "maritime")
        {
            // Indicativo /MM: en ADIF no lleva DXCC de país. Se limpia también lo que
            // vino escrito.
            fields["DXCC"] = "";
            fields["COUNTRY"] = "";
            fields["APP_SENTINEL_DXCC"] = "maritime";
            return;
        }
        // TryFillFromCountry only acts when DXCC is empty, so a usable DXCC already present is
        // kept and just relabelled.
        if (decision.Unmapped || decision.Adif is null)
        {
            // Sin entidad: se respeta un DXCC usable del registro; uno inutilizable se
            // vacía y se intenta sacar del COUNTRY.
            if (Has(fields, "DXCC") && !UsableAdif(fields["DXCC"]))
            {
                fields["DXCC"] = "";
            }
            TryFillFromCountry(fields);
            if (Has(fields, "DXCC"))
            {
                // A non-empty origin other than "unmapped" or "none" is preserved. A fill by
                // TryFillFromCountry has already written "callbook".
                if (!Has(fields, "APP_SENTINEL_DXCC")
                    || fields["APP_SENTINEL_DXCC"] is "unmapped" or "none")
                {
                    fields["APP_SENTINEL_DXCC"] = "callbook";
                }
                return;
            }
            fields["APP_SENTINEL_DXCC"] = "unmapped";
            return;
        }

        if (Has(fields, "DXCC") && UsableAdif(fields["DXCC"])
            && int.TryParse(fields["DXCC"], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var fieldAdif))
        {
            // When DXCC already agrees, only COUNTRY, CONT and the origin are refreshed. DXCC, CQZ
            // and ITUZ are left as stored.
            if (decision.Adif == fieldAdif)
            {
                // DXCC ya igual: se fijan el nombre y el continente de la decisión.
                fields["COUNTRY"] = decision.Name;
                if (decision.Continent.Length > 0)
                {
                    fields["CONT"] = decision.Continent;
                }
                fields["APP_SENTINEL_DXCC"] = decision.Source;
                return;
            }

            // DXCC usable pero distinto: solo se pisa si la decisión es fiable.
            if (!ShouldReplaceFilled(fields.TryGetValue("CALL", out var call) ? call : "", decision, fieldAdif))
            {
                return;
            }
        }

        // Reached when DXCC is empty or unusable, or when replacement was allowed. Adif is
        // non-null here because of the earlier unmapped check. An adif that DxccSeed does not know
        // writes an empty COUNTRY and no zones.
        fields["DXCC"] = decision.Adif!.Value.ToString(CultureInfo.InvariantCulture);
        fields["COUNTRY"] = decision.Name;
        if (decision.Continent.Length > 0)
        {
            fields["CONT"] = decision.Continent;
        }
        if (decision.CqZone is { } cqz)
        {
            fields["CQZ"] = cqz.ToString(CultureInfo.InvariantCulture);
        }
        if (decision.ItuZone is { } ituz)
        {
            fields["ITUZ"] = ituz.ToString(CultureInfo.InvariantCulture);
        }
        fields["APP_SENTINEL_DXCC"] = decision.Source;
    }

    /// <summary>
    /// ¿La decisión ya refleja lo guardado? Una decisión inválida exige el bloqueo y un
    /// DXCC vacío o cero; una sin entidad, que no haya bloqueo; el resto, el mismo DXCC.
    /// </summary>
    public static bool SameAs(DxccDecision decision, int? adif, bool blocked)
    {
        if (decision.Invalid)
        {
            // Pattern precedence reads this as blocked && (adif is null or 0).
            return blocked && adif is null or 0;
        }
        if (decision.Unmapped || decision.Adif is null)
        {
            return !blocked;
        }
        return !blocked && adif == decision.Adif;
    }

    /// <summary>
    /// Si la decisión debe sobrescribir un DXCC ya rellenado y distinto. Ganan siempre
    /// las decisiones inválidas, las de indicativo fijo, KG4 y PJ2; una de prefijo solo
    /// si la pieza de mapeo del indicativo tiene forma de prefijo DXCC.
    /// </summary>
    public static bool ShouldReplaceFilled(string callsign, DxccDecision decision, int stored)
    {
        if (decision.Invalid)
        {
            return true;
        }
        // An equal adif never counts as a replacement, and neither does an unmapped decision.
        if (decision.Unmapped || decision.Adif is null || decision.Adif == stored)
        {
            return false;
        }
        if (decision.Source is "exception" or "kg4-usa" or "pj2")
        {
            return true;
        }
        // Decisions tagged "cty", "callbook" or any other source never overwrite a filled DXCC.
        return decision.Source == "prefix" && LooksLikeDxccPrefix(MappingCall(callsign));
    }

    /// <summary>
    /// Rellena DXCC/COUNTRY/CONT/CQZ/ITUZ a partir del COUNTRY cuando falta el DXCC, y
    /// anota el origen como "callbook".
    /// </summary>
    public static void TryFillFromCountry(IDictionary<string, string> fields)
    {
        // An existing non-blank DXCC is never replaced here, even one that is unusable. ApplyTo
        // clears unusable values before calling this.
        if (Has(fields, "DXCC") || !Has(fields, "COUNTRY"))
        {
            return;
        }
        // The seed row's name replaces the typed COUNTRY, normalising its spelling.
        if (DxccSeed.FindByName(fields["COUNTRY"]) is { } row)
        {
            fields["DXCC"] = row.Adif.ToString(CultureInfo.InvariantCulture);
            fields["COUNTRY"] = row.Name;
            if (row.Continent.Length > 0)
            {
                fields["CONT"] = row.Continent;
            }
            if (row.CqZone is { } cqz)
            {
                fields["CQZ"] = cqz.ToString(CultureInfo.InvariantCulture);
            }
            if (row.ItuZone is { } ituz)
            {
                fields["ITUZ"] = ituz.ToString(CultureInfo.InvariantCulture);
            }
            fields["APP_SENTINEL_DXCC"] = "callbook";
        }
    }

    /// <summary>DXCC usable: entero POSITIVO y fuera de los restos 997 a 1000.</summary>
    public static bool UsableAdif(string raw)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
           && n > 0 && n is not (997 or 998 or 999 or 1000);

    /// <summary>
    /// A whitespace-only value counts as missing.
    /// </summary>
    private static bool Has(IDictionary<string, string> fields, string key)
        => fields.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v);

    /// <summary>Indicativo compuesto con una pieza /MM.</summary>
    private static bool IsMaritimeMobile(string call)
    {
        // Empty pieces from "//" or leading and trailing slashes are dropped.
        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 1 && parts.Any(part => part == "MM");
    }

    /// <summary>
    /// Pieza con la que se mapea un indicativo compuesto. Se quitan los sufijos de
    /// operador del final (/P, /AM, /QRP, /M1, numéricos…); de las piezas restantes manda
    /// la que tenga forma de prefijo DXCC, y con un indicativo completo detrás, el prefijo
    /// de la tabla que lo precede (W7/LU4BW, HC8/A92DX).
    /// </summary>
    public static string MappingCall(string callsign)
    {
        var raw = (callsign ?? "").Trim().ToUpperInvariant().Replace('_', '/');
        if (raw.Length == 0)
        {
            return "";
        }
        var parts = raw.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();

        // /M y /A no se desprenden si la primera pieza no es un indicativo completo.
        while (parts.Count > 1 && IsOperatorSuffix(parts[^1]))
        {
            // Pattern precedence reads this as (M or A) && incomplete first piece, so "3D2/A"
            // keeps its /A for line 352.
            if (parts[^1] is "M" or "A" && !AmateurCall.LooksComplete(parts[0]))
            {
                break;
            }
            parts.RemoveAt(parts.Count - 1);
        }

        if (parts.Count == 0)
        {
            return "";
        }
        if (parts.Count == 1)
        {
            return parts[0];
        }
        var last = parts[^1];
        var first = parts[0];

        // /M o /A tras una pieza incompleta forman la clave junto a ella.
        if (last is "M" or "A" && !AmateurCall.LooksComplete(first))
        {
            return $"{first}/{last}";
        }

        // Una pieza con forma de prefijo DXCC manda, primero la del final.
        if (LooksLikeDxccPrefix(last))
        {
            return last;
        }
        if (LooksLikeDxccPrefix(first))
        {
            return first;
        }

        // Con un indicativo completo detrás, el prefijo de la tabla que lo precede decide.
        if (AmateurCall.LooksComplete(last) && IsCatalogPrefix(first))
        {
            return first;
        }
        // With no prefix-shaped piece, the last piece is used.
        return last;
    }

    private static bool IsCatalogPrefix(string part)
    {
        if (string.IsNullOrEmpty(part))
        {
            return false;
        }
        // Los prefijos conocidos son los de la tabla de prefijos.
        foreach (var (prefix, _) in Prefixes.Value)
        {
            if (part.Equals(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any all-digit piece counts as a suffix, so "K1ABC/7" maps as "K1ABC".
    /// </summary>
    private static bool IsOperatorSuffix(string part)
        => OperatorSuffixes.Contains(part)
           || BandMobile.IsMatch(part)
           || part.All(char.IsDigit);

    /// <summary>
    /// Examples: "W7" and "HC8" qualify, "1234" has no letter and fails, and anything AmateurCall
    /// treats as a complete call fails.
    /// </summary>
    private static bool LooksLikeDxccPrefix(string part) =>
        part.Length is >= 1 and <= 4
        && part.Any(char.IsLetter)
        && !AmateurCall.LooksComplete(part);

    /// <summary>
    /// An adif missing from DxccSeed still yields a decision, with empty name and continent and no
    /// zones.
    /// </summary>
    private static DxccDecision From(int adif, string source)
    {
        if (DxccSeed.Find(adif) is { } row)
        {
            return new DxccDecision(row.Adif, row.Name, row.Continent, row.CqZone, row.ItuZone, source, false, false);
        }
        return new DxccDecision(adif, "", "", null, null, source, false, false);
    }

    private static DxccDecision? MatchCallWindow(
        string raw,
        string token,
        DateTimeOffset? at,
        IReadOnlyList<CtyCallWindow>? rows)
    {
        if (rows is null || rows.Count == 0)
        {
            return null;
        }

        // Rows are checked in list order and the first matching, in-window row wins. Rows with
        // adif 0 or below are ignored.
        foreach (var row in rows)
        {
            if (row.Adif <= 0)
            {
                continue;
            }
            // The candidate is normalised the same way as the input, so window calls written with
            // '_' still match.
            var candidate = row.Call.Trim().ToUpperInvariant().Replace('_', '/');
            if (candidate.Length == 0
                || !(candidate.Equals(raw, StringComparison.Ordinal)
                     || candidate.Equals(token, StringComparison.Ordinal))
                || !InWindow(at, row.StartUtc, row.EndUtc))
            {
                continue;
            }
            return From(row.Adif, "exception");
        }
        return null;
    }

    private static (int Length, int Adif)? MatchPrefixWindow(
        string call,
        DateTimeOffset? at,
        IReadOnlyList<CtyPrefixWindow>? rows)
    {
        if (rows is null || rows.Count == 0 || call.Length == 0)
        {
            return null;
        }

        var bestLength = 0;
        var bestAdif = 0;
        foreach (var row in rows)
        {
            if (row.Adif <= 0)
            {
                continue;
            }
            // Unlike calls, window prefixes are not '_'-normalised.
            var prefix = row.Prefix.Trim().ToUpperInvariant();
            // The strict "<=" means that among equal-length prefixes the earliest row in the list
            // wins.
            if (prefix.Length == 0
                || !call.StartsWith(prefix, StringComparison.Ordinal)
                || !InWindow(at, row.StartUtc, row.EndUtc)
                || prefix.Length <= bestLength)
            {
                continue;
            }
            bestLength = prefix.Length;
            bestAdif = row.Adif;
        }
        return bestLength > 0 ? (bestLength, bestAdif) : null;
    }

    private static bool InWindow(
        DateTimeOffset? at,
        DateTimeOffset? start,
        DateTimeOffset? end)
    {
        // Without a contact time only windows open at both ends apply. Any dated window is
        // skipped.
        if (at is not { } value)
        {
            return start is null && end is null;
        }
        // Both bounds are inclusive: an instant equal to start or end is inside.
        if (start is { } from && value < from)
        {
            return false;
        }
        if (end is { } until && value > until)
        {
            return false;
        }
        return true;
    }

    private static (int Length, DxccSeedRow Row)? MatchPrefix(
        string call,
        DateTimeOffset? at)
    {
        // The date is taken in UTC, so a contact late on the 9th in a negative offset can count as
        // the 10th.
        var date = at is { } instant ? DateOnly.FromDateTime(instant.UtcDateTime) : (DateOnly?)null;
        // Because Prefixes is sorted longest first, the first hit is the longest match.
        foreach (var (prefix, row) in Prefixes.Value)
        {
            if (!call.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            // Curaçao con fecha < 2010-10-10 → Antillas Neerlandesas.
            if (row.Adif == 517 && date is { } d && d < Pj2Split
                && DxccSeed.Find(85) is { } pj7)
            {
                return (prefix.Length, pj7);
            }
            // Las entidades borradas llevan fecha de baja: una fecha posterior a ella
            // no es válida bajo ese prefijo.
            if (row.Deleted && row.ValidTo is { Length: > 0 } to
                && DateOnly.TryParse(to, out var end) && date is { } d2 && d2 > end)
            {
                // Skipping lets a shorter or later row with the same prefix take the call.
                continue;
            }
            return (prefix.Length, row);
        }
        return null;
    }

    private static List<(string Prefix, DxccSeedRow Row)> Build()
    {
        var rows = new List<(string, DxccSeedRow)>();
        // Toda línea de prefijos de DxccSeed.
        foreach (var row in DxccSeed.All())
        {
            // Leading '*' markers are dropped, so "*TA1" is stored as "TA1".
            var prefix = (row.Prefix ?? "").Trim().TrimStart('*').ToUpperInvariant();
            if (prefix.Length > 0)
            {
                rows.Add((prefix, row));
            }
        }
        // Prefijos extra que la tabla de prefijos no cubre:
        foreach (var (prefix, adif) in ExtraPrefixes)
        {
            // Extras whose adif DxccSeed lacks are silently dropped.
            if (DxccSeed.Find(adif) is { } row)
            {
                rows.Add((prefix, row));
            }
        }
        // Más largo primero, borrados como desempate. Ante igual longitud y estado decide
        // el orden estable de inserción.
        return [.. rows.OrderByDescending(x => x.Item1.Length).ThenBy(x => x.Item2.Deleted)];
    }
}
