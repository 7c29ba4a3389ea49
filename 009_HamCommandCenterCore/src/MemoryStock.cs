/*
 * Serves a fixed catalogue of radio tuning memories in four chapters: DX, POTA, field and SWL.
 * Each chapter method builds a new array through the helper M on every call, so nothing is cached
 * and no caller shares a copy with another. All joins the chapters in the order DX, POTA, field,
 * SWL, and Find scans that joined list by id. Frequencies are in kHz. The same dial can appear in
 * more than one chapter, as 7074 kHz does for the DX, POTA and field FT8 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HamCommandCenter.Core;

/// <summary>
/// Selected QSY memories, grouped by chapter (DX, POTA, field, SWL).
/// </summary>
public static class MemoryStock
{
    /// <summary>
    /// Rebuilds the combined list on every call by running all four chapter methods, giving 23 + 11
    /// + 11 + 28 = 73 entries. The chapter order fixes the list order and decides which entry Find
    /// reaches first.
    /// </summary>
    public static IReadOnlyList<TuneMemory> All()
    {
        // The list starts with no preset capacity and grows as each chapter is appended.
        var list = new List<TuneMemory>();
        // Because chapters are appended in sequence, adding or removing a DX entry shifts the
        // index of every later POTA, field and SWL entry, so anything that keeps positions rather
        // than ids would drift.
        list.AddRange(Dx());
        list.AddRange(Pota());
        list.AddRange(Field());
        list.AddRange(Swl());
        // Returned as a read-only view, but each caller gets a list of its own.
        return list;
    }

    /// <summary>DX calling and DXpedition-friendly windows (HF).</summary>
    public static IReadOnlyList<TuneMemory> Dx() => new[]
    {
        M("dx-80c", "80m CW", 3523, "CW", "DX window", "dx"),
        M("dx-80f", "80m FT8", 3573, "FT8", "digital", "dx"),
        M("dx-80s", "80m SSB", 3795, "LSB", "DX window", "dx"),
        M("dx-40c", "40m CW", 7023, "CW", "DX window", "dx"),
        M("dx-40f", "40m FT8", 7074, "FT8", "digital", "dx"),
        M("dx-40s", "40m DX SSB", 7160, "LSB", "DX window", "dx"),
        M("dx-30f", "30m FT8", 10136, "FT8", "digital", "dx"),
        M("dx-30c", "30m CW", 10106, "CW", "QRP / DX", "dx"),
        M("dx-20c", "20m CW", 14023, "CW", "DX window", "dx"),
        M("dx-20f", "20m FT8", 14074, "FT8", "digital", "dx"),
        M("dx-20s", "20m DX SSB", 14195, "USB", "DX window", "dx"),
        M("dx-17c", "17m CW", 18080, "CW", "DX window", "dx"),
        M("dx-17f", "17m FT8", 18100, "FT8", "digital", "dx"),
        M("dx-17s", "17m DX SSB", 18130, "USB", "DX window", "dx"),
        M("dx-15c", "15m CW", 21023, "CW", "DX window", "dx"),
        M("dx-15f", "15m FT8", 21074, "FT8", "digital", "dx"),
        M("dx-15s", "15m DX SSB", 21295, "USB", "DX window", "dx"),
        M("dx-12f", "12m FT8", 24915, "FT8", "digital", "dx"),
        M("dx-12s", "12m SSB", 24950, "USB", "DX window", "dx"),
        M("dx-10f", "10m FT8", 28074, "FT8", "digital", "dx"),
        M("dx-10s", "10m SSB", 28400, "USB", "DX window", "dx"),
        M("dx-6f", "6m FT8", 50313, "FT8", "magic band", "dx"),
        M("dx-6s", "6m SSB", 50125, "USB", "SSB calling", "dx"),
    };

    /// <summary>Parks on the Air — calling and common hunter dials.</summary>
    public static IReadOnlyList<TuneMemory> Pota() => new[]
    {
        M("po-80s", "80m POTA SSB", 3816, "LSB", "common hunter", "pota"),
        M("po-40s", "40m POTA SSB", 7180, "LSB", "common hunter", "pota"),
        M("po-40f", "40m POTA FT8", 7074, "FT8", "digital", "pota"),
        M("po-30f", "30m POTA FT8", 10136, "FT8", "digital", "pota"),
        M("po-20s", "20m POTA SSB", 14242, "USB", "common hunter", "pota"),
        M("po-20f", "20m POTA FT8", 14074, "FT8", "digital", "pota"),
        M("po-17s", "17m POTA SSB", 18128, "USB", "common hunter", "pota"),
        M("po-15s", "15m POTA SSB", 21242, "USB", "common hunter", "pota"),
        M("po-12s", "12m POTA SSB", 24950, "USB", "common hunter", "pota"),
        M("po-10s", "10m POTA SSB", 28325, "USB", "common hunter", "pota"),
        M("po-6f", "6m POTA FT8", 50313, "FT8", "magic band", "pota"),
    };

    /// <summary>Field days / SOTA and shared calling points.</summary>
    public static IReadOnlyList<TuneMemory> Field() => new[]
    {
        M("fd-40c", "40m QRP CW", 7030, "CW", "field / SOTA", "field"),
        M("fd-40s", "40m QRP SSB", 7260, "LSB", "field chat", "field"),
        M("fd-30c", "30m QRP CW", 10116, "CW", "field / SOTA", "field"),
        M("fd-20c", "20m QRP CW", 14060, "CW", "field / SOTA", "field"),
        M("fd-20s", "20m QRP SSB", 14285, "USB", "QRP calling", "field"),
        M("fd-17c", "17m QRP CW", 18086, "CW", "field / SOTA", "field"),
        M("fd-15c", "15m QRP CW", 21060, "CW", "field / SOTA", "field"),
        M("fd-10c", "10m QRP CW", 28060, "CW", "field / SOTA", "field"),
        M("fd-60f", "60m FT8", 5357, "FT8", "channel · check license", "field"),
        M("fd-40f", "40m FT8 field", 7074, "FT8", "park / summit", "field"),
        M("fd-20f", "20m FT8 field", 14074, "FT8", "park / summit", "field"),
    };

    /// <summary>SWL fixed-time and popular broadcast spots (seasonal; tune then refine).</summary>
    public static IReadOnlyList<TuneMemory> Swl() => new[]
    {
        M("sw-wwv25", "WWV 2.5", 2500, "AM", "time · Fort Collins", "swl"),
        M("sw-wwv5", "WWV 5", 5000, "AM", "time · Fort Collins", "swl"),
        M("sw-wwv10", "WWV 10", 10000, "AM", "time · Fort Collins", "swl"),
        M("sw-wwv15", "WWV 15", 15000, "AM", "time · Fort Collins", "swl"),
        M("sw-wwv20", "WWV 20", 20000, "AM", "time · Fort Collins", "swl"),
        M("sw-chu33", "CHU 3.330", 3330, "USB", "time · Canada", "swl"),
        M("sw-chu78", "CHU 7.850", 7850, "USB", "time · Canada", "swl"),
        M("sw-chu146", "CHU 14.670", 14670, "USB", "time · Canada", "swl"),
        M("sw-rhc6", "Radio Havana 6.000", 6000, "AM", "typical · not a sked", "swl"),
        M("sw-rhc11", "Radio Havana 11.700", 11700, "AM", "typical · not a sked", "swl"),
        M("sw-rhc15", "Radio Havana 15.230", 15230, "AM", "typical · not a sked", "swl"),
        M("sw-ree9", "REE España 9.690", 9690, "AM", "typical · not a sked", "swl"),
        M("sw-ree11", "REE España 11.680", 11680, "AM", "typical · not a sked", "swl"),
        M("sw-ree15", "REE España 15.520", 15520, "AM", "typical · not a sked", "swl"),
        M("sw-bbc9", "BBC WS 9.410", 9410, "AM", "typical · not a sked", "swl"),
        M("sw-bbc12", "BBC WS 12.095", 12095, "AM", "typical · not a sked", "swl"),
        M("sw-voa6", "VOA 6.080", 6080, "AM", "typical · not a sked", "swl"),
        M("sw-voa15", "VOA 15.580", 15580, "AM", "typical · not a sked", "swl"),
        M("sw-rfi11", "RFI 11.995", 11995, "AM", "typical · not a sked", "swl"),
        M("sw-cri13", "CRI 13.740", 13740, "AM", "typical · not a sked", "swl"),
        M("sw-rnz9", "RNZ Pacific 9.700", 9700, "AM", "typical · not a sked", "swl"),
        M("sw-rnz11", "RNZ Pacific 11.725", 11725, "AM", "typical · not a sked", "swl"),
        M("sw-rna6", "Rádio Nacional 6.180", 6180, "AM", "Amazônia · typical", "swl"),
        M("sw-rna11", "Rádio Nacional 11.780", 11780, "AM", "Amazônia · typical", "swl"),
        M("sw-rae15", "RAE Argentina 15.345", 15345, "AM", "typical · not a sked", "swl"),
        M("sw-vat7", "Vatican 7.360", 7360, "AM", "typical · not a sked", "swl"),
        M("sw-wrmi7", "WRMI 7.570", 7570, "AM", "US relay · typical", "swl"),
        M("sw-wbcq9", "WBCQ 9.330", 9330, "AM", "US · typical", "swl"),
    };

    /// <summary>
    /// Searches a freshly built All list one entry at a time, comparing ids ordinally and ignoring
    /// case, so "DX-40F" finds the 7074 kHz FT8 entry dx-40f. An unmatched id yields null, and so
    /// does a null id, because string.Equals returns false for a null argument. Ids stay distinct
    /// across chapters through their dx-, po-, fd- and sw- prefixes, so only one entry can match.
    /// </summary>
    public static TuneMemory? Find(string id)
        => All().FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps the tables compact by passing its arguments to the TuneMemory constructor in the same
    /// positional order, with integer kHz literals widened to double. The last argument is the
    /// chapter tag, which each table sets to match its own method: dx, pota, field or swl.
    /// </summary>
    private static TuneMemory M(
        string id, string name, double khz, string mode, string note, string chapter)
        => new(id, name, khz, mode, note, chapter);
}
