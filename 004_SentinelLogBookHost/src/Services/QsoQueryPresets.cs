/*
 * Rewrites a QsoSearchQuery in place from its Preset. Simple presets set one or two filter fields.
 * The award presets load the organisation's QSOs through AwardQueryService and store what
 * AwardEngine reports as still needed. Afterwards, a named award band or a non-mixed award mode
 * also becomes the query's band or mode filter, unless the query already sets one.
 */
using SentinelLogBook.Core.Awards;
using SentinelLogBook.Data.HotPath;
using SentinelLogBook.Data.Search;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Turns a search's preset (one of QsoQueryCompiler.PresetIds) into the filters it stands for. The
/// award presets ask the award engine what is still needed (narrowed by AwardBand and AwardMode)
/// and search for the QSOs that could fill it.
/// </summary>
public static class QsoQueryPresets
{
    /// <summary>The VUCC bands a vucc_unconfirmed preset looks at when no award band is named.</summary>
    private static readonly string[] VuccBands = ["6M", "2M", "1.25M", "70CM", "23CM"];

    public static async Task ApplyAsync(QsoSearchQuery query, AwardQueryService awards, Guid orgId, CancellationToken ct)
    {
        // A null or blank preset leaves the query untouched. An unrecognised preset throws
        // QsoQueryException instead of being ignored.
        var preset = (query.Preset ?? "").Trim().ToLowerInvariant();
        if (preset.Length == 0) return;
        if (!QsoQueryCompiler.PresetIds.Contains(preset)) throw new QsoQueryException("unknown preset");
        var band = string.IsNullOrWhiteSpace(query.AwardBand) ? null : query.AwardBand.Trim();
        // An award band left blank stays null, meaning all bands, and a blank award mode means
        // "mixed".
        var mode = string.IsNullOrWhiteSpace(query.AwardMode) ? "mixed" : query.AwardMode.Trim();
        switch (preset)
        {
            // These assignments overwrite any QSL, satellite or POTA filter the caller had already
            // set.
            case "lotw_confirmed": query.Qsl = "lotw:confirmed"; break;
            case "lotw_unconfirmed": query.Qsl = "lotw:none"; break;
            case "lotw_uploaded": query.Qsl = "lotw:uploaded"; break;
            case "eqsl_confirmed": query.Qsl = "eqsl:confirmed"; break;
            case "card_confirmed": query.Qsl = "card:confirmed"; break;
            case "qrz_confirmed": query.Qsl = "qrz:confirmed"; break;
            case "sat_only": query.Sat = "any"; break;
            case "empty_dxcc": query.EmptyDxcc = true; break;
            case "pota_hunter": query.Pota = "any"; query.ProgramRole = "their"; break;
            case "pota_activator": query.Pota = "any"; query.ProgramRole = "my"; break;
            case "dxcc_needed":
            {
                var qsos = await awards.LoadAsync(orgId, ct);
                // Only DXCC uses both mode and band when asking the engine what is needed.
                query.DxccIn = AwardEngine.NeededCurrentDxccAdifs(qsos, await awards.EntitiesAsync(ct), mode, band);
                break;
            }
            case "was_needed":
            {
                var qsos = await awards.LoadAsync(orgId, ct);
                // WAS asks only by mode, and DxccIn limits the search to the entities in
                // AwardConstants.WasDxcc.
                query.StateIn = AwardEngine.NeededWasStates(qsos, mode);
                query.DxccIn = AwardConstants.WasDxcc.ToArray();
                break;
            }
            case "vucc_unconfirmed":
            {
                var qsos = await awards.LoadAsync(orgId, ct);
                // With no award band, each of the five VUCC bands gets its own filter. An
                // AwardBand "2m" gives a single filter for "2m" exactly as typed, trimmed but not
                // upper-cased.
                query.VuccNeeded = (band is null ? VuccBands : [band])
                    .Select(b => new VuccBandFilter { Band = b, Grid4 = AwardEngine.NeededVuccGrid4(qsos, b) })
                    .ToArray();
                break;
            }
        }
        // Applies to every preset, simple ones included. For example, dxcc_needed with AwardBand
        // "20M" and empty Bands sets Bands to "20M".
        if (band is not null && string.IsNullOrWhiteSpace(query.Bands)) query.Bands = band;
        if (mode != "mixed" && string.IsNullOrWhiteSpace(query.Mode)) query.Mode = mode;
    }
}
