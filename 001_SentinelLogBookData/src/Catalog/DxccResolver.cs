using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Catalog;

namespace SentinelLogBook.Data.Catalog;

/// <summary>Resolves a callsign through DxccMapper to a seed entity.</summary>
public static class DxccResolver
{
    public static DxccSeedRow? Resolve(string? callsign, DateTimeOffset? at = null)
    {
        var view = DxccMapper.Decide(callsign, at, null, null);
        // Returns null when the mapper gives no ADIF number or marks the call invalid or unmapped.
        if (view.Adif is not int adif || view.Invalid || view.Unmapped) return null;
        // Prefer the curated seed row when we have one.
        return DxccSeed.Find(adif) ?? new DxccSeedRow(adif, view.Name, "", view.Continent,
            view.CqZone, view.ItuZone, "current", false, null);
    }
}
