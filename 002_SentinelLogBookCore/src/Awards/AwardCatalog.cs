/*
 * Holds a fixed, in-memory table of award programs and looks them up by code. Each entry is an
 * AwardProgramDef built once during static initialization by one of two private helpers. Both
 * helpers pass through the same code, name, sponsor and rule spec, and differ only in the kind
 * string they add, "native" or "rules". Find scans that table case-insensitively, so callers reach
 * a definition by its short code without knowing where it sits in the array. The WAS and WAE
 * entries take their allowed sets from AwardConstants and WaeEntities while the array is being
 * filled.
 */
using System;
using System.Linq;

namespace SentinelLogBook.Core.Awards;

/// <summary>
/// A static class whose only state is Programs, so one table is shared by every caller in the
/// process and nothing has to create or dispose it.
/// </summary>
public static class AwardCatalog
{
    /// <summary>
    /// The 34 entries are 14 native programs followed by 20 rules programs. Every code is distinct,
    /// so the first match Find returns is also the only match. Some spec fields appear on a single
    /// entry: only DXCC sets ExcludeDeleted and ExcludeAdif, only WAZ sets SameOperatorEntity, only
    /// IOTA sets RequireContinents, only POTA sets Role, and only SOTA sets Unit and IssueOn. The
    /// nine entries whose SlotFrom is "external_catalog" or "external_validator" each name the same
    /// field in both ExternalCatalogField and RequireFields. readonly fixes only the array
    /// reference, and its elements stay assignable.
    /// </summary>
    public static readonly AwardProgramDef[] Programs =
    {
        Native("DXCC", "DX Century Club", "ARRL", new AwardRuleSpec
        {
            SlotFrom = "dxcc", Target = 100, QslMedia = new() { "lotw", "card" },
            ExcludeDeleted = true, ExcludeAdif = new() { 0, 997, 998, 999, 1000 }
        }),
        Native("WAS", "Worked All States", "ARRL", new AwardRuleSpec
        {
            SlotFrom = "state", Target = 50, RequireFields = new() { "state" },
            AllowedDxcc = new(AwardConstants.WasDxcc), AllowedStates = new(AwardConstants.UsStates),
            QslMedia = new() { "lotw", "card" },
        }),
        Native("VUCC", "VHF/UHF Century Club", "ARRL",
               new AwardRuleSpec
               {
                   SlotFrom = "grid4",
                   RequireFields = new() { "grid" },
                   Bands = new() { "SAT", "6M", "2M", "1.25M", "70CM", "33CM", "23CM", "13CM", "9CM", "6CM", "3CM", "1.25CM", "6MM", "4MM", "2.5MM", "2MM", "1MM" },
                   Target = 100
               }),
        Native("WAZ", "Worked All Zones", "CQ",
               new AwardRuleSpec { SlotFrom = "cqz", RequireFields = new() { "cqz" }, Target = 40, SameOperatorEntity = true }),
        Native("WPX", "Worked All Prefixes", "CQ",
               new AwardRuleSpec { SlotFrom = "pfx", Target = 400 }),
        Native("WAC", "Worked All Continents", "IARU",
               new AwardRuleSpec { SlotFrom = "cont", Target = 6 }),
        Native("USA-CA", "USA Counties Award", "CQ",
               new AwardRuleSpec { SlotFrom = "cnty", RequireFields = new() { "cnty" }, Target = 500 }),
        Native("IOTA", "Islands On The Air", "RSGB",
               new AwardRuleSpec
               {
                   SlotFrom = "iota", RequireFields = new() { "iota" }, Target = 100,
                   RequireContinents = 7
               }),
        Native("POTA", "Parks On The Air", "POTA",
               new AwardRuleSpec { SlotFrom = "pota", Role = "their", Target = 10 }),
        Native("SOTA", "Summits On The Air", "SOTA",
               new AwardRuleSpec
               {
                   SlotFrom = "sota", RequireFields = new() { "sota" },
                   Target = 1000, Unit = "points", IssueOn = "worked"
               }),
        Native("WWFF", "World Wide Flora & Fauna", "WWFF",
               new AwardRuleSpec { SlotFrom = "wwff", Target = 44 }),
        Native("WAE", "Worked All Europe", "DARC",
               new AwardRuleSpec
               {
                   SlotFrom = "dxcc", Target = 70,
                   AllowedDxcc = new(WaeEntities.Adif)
               }),
        Native("MARATHON", "CQ DX Marathon", "CQ",
               new AwardRuleSpec { SlotFrom = "dxcc", Target = 1 }),
        Native("FIELD-DAY", "ARRL Field Day", "ARRL",
               new AwardRuleSpec { SlotFrom = "call", Target = 1 }),
        Rules("TEN-TEN", "10-10 International", "10-10",
              new AwardRuleSpec
              {
                  SlotFrom = "ten_ten", RequireFields = new() { "ten_ten" },
                  Bands = new() { "10M" }, Target = 10
              }),
        Rules("FISTS", "FISTS CW Club", "FISTS",
              new AwardRuleSpec
              {
                  SlotFrom = "fists", RequireFields = new() { "fists" },
                  Modes = new() { "CW" }, Target = 10
              }),
        Rules("SKCC", "Straight Key Century Club", "SKCC",
              new AwardRuleSpec
              {
                  SlotFrom = "skcc", RequireFields = new() { "skcc" },
                  Modes = new() { "CW" }, Target = 100
              }),
        Rules("PODXS-070", "PODXS 070 Club", "PODXS",
              new AwardRuleSpec
              {
                  SlotFrom = "dxcc",
                  ModeGroups = new() { "DATA" },
                  Target = 70
              }),
        Rules("OMISS", "Old Man International Sideband Society", "OMISS",
              new AwardRuleSpec
              {
                  SlotFrom = "state",
                  RequireFields = new() { "state" },
                  Modes = new() { "SSB" },
                  Target = 50
              }),
        Rules("EPC", "European PSK Club", "EPC",
              new AwardRuleSpec
              {
                  SlotFrom = "dxcc",
                  ModeGroups = new() { "DATA" },
                  Target = 50
              }),
        Rules("DMC", "Digital Modes Club", "DMC",
              new AwardRuleSpec
              {
                  SlotFrom = "dxcc",
                  ModeGroups = new() { "DATA" },
                  Target = 25
              }),
        Rules("CDG", "Croatian Digital Group", "CDG",
              new AwardRuleSpec
              {
                  SlotFrom = "dxcc",
                  ModeGroups = new() { "DATA" },
                  Target = 50
              }),
        Rules("NDG", "Natal Digital Group", "NDG",
              new AwardRuleSpec
              {
                  SlotFrom = "dxcc",
                  ModeGroups = new() { "DATA" },
                  Target = 25
              }),
        Rules("BDM", "Brazilian Digital Modes", "BDM",
              new AwardRuleSpec
              {
                  SlotFrom = "dxcc",
                  ModeGroups = new() { "DATA" },
                  Target = 25
              }),
        Rules("RAC", "Radio Amateurs of Canada awards (legacy alias of CANADAWARD)", "RAC",
              new AwardRuleSpec
              {
                  SlotFrom = "external_catalog",
                  ExternalCatalogField = "state",
                  RequireFields = new() { "state" },
                  Target = 13
              }),
        Rules("DOK", "DARC DOK", "DARC",
              new AwardRuleSpec
              {
                  SlotFrom = "external_validator",
                  ExternalCatalogField = "dok",
                  RequireFields = new() { "dok" },
                  Target = 100
              }),
        Rules("JCC", "Japan Century Cities", "JARL",
              new AwardRuleSpec
              {
                  SlotFrom = "external_catalog",
                  ExternalCatalogField = "cnty",
                  RequireFields = new() { "cnty" },
                  Target = 100
              }),
        Rules("RDA", "Russian Districts Award", "TAG",
              new AwardRuleSpec
              {
                  SlotFrom = "external_catalog",
                  ExternalCatalogField = "cnty",
                  RequireFields = new() { "cnty" },
                  Target = 100
              }),
        Rules("HELVETIA", "Helvetia 26", "USKA",
              new AwardRuleSpec
              {
                  SlotFrom = "external_catalog",
                  ExternalCatalogField = "state",
                  RequireFields = new() { "state" },
                  Target = 26
              }),
        Rules("HOLYLAND", "Holyland Award", "IARC",
              new AwardRuleSpec
              {
                  SlotFrom = "external_validator",
                  ExternalCatalogField = "cnty",
                  RequireFields = new() { "cnty" },
                  Target = 100
              }),
        Rules("WAB", "Worked All Britain", "WAB",
              new AwardRuleSpec
              {
                  SlotFrom = "external_validator",
                  ExternalCatalogField = "grid",
                  RequireFields = new() { "grid" },
                  Target = 100
              }),
        Rules("WAIP", "Worked All Italian Provinces", "ARI",
              new AwardRuleSpec
              {
                  SlotFrom = "external_catalog",
                  ExternalCatalogField = "state",
                  RequireFields = new() { "state" },
                  // Italian provinces only count from Italy (248) and Sardinia (225).
                  AllowedDxcc = new() { 248, 225 },
                  Target = 110
              }),
        Rules("CANADAWARD", "Canadaward", "RAC",
              new AwardRuleSpec
              {
                  SlotFrom = "external_catalog",
                  ExternalCatalogField = "state",
                  RequireFields = new() { "state" },
                  Target = 13
              }),
        Rules("YLRL", "YLRL awards", "YLRL",
              new AwardRuleSpec
              {
                  SlotFrom = "call",
                  ModeGroups = new() { "DATA" },
                  Target = 25
              }),
    };

    /// <summary>
    /// Scans the entries in array order, compares Code alone with an ordinal, case-insensitive
    /// match, and returns the first hit or null. Sponsor and name are not searched. For example,
    /// Find("rac") returns the entry whose Code is RAC, not CANADAWARD, even though CANADAWARD's
    /// sponsor is also RAC and its spec matches field for field. An empty or unknown code matches
    /// no entry and yields null, so callers must handle a missing program.
    /// </summary>
    public static AwardProgramDef? Find(string code) =>
        Programs.FirstOrDefault(p =>
            p.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds the kind "native" and forwards the other four arguments unchanged to the
    /// AwardProgramDef constructor. It is used for the first 14 entries, DXCC through FIELD-DAY,
    /// which include every entry that sets ExcludeDeleted, SameOperatorEntity, RequireContinents,
    /// Role or IssueOn.
    /// </summary>
    private static AwardProgramDef Native(string code, string name, string sponsor,
                                          AwardRuleSpec rules) =>
        new(code, name, sponsor, "native", rules);

    /// <summary>
    /// Works like Native but adds the kind "rules". It is used for the 20 entries from TEN-TEN to
    /// YLRL. These include every entry whose SlotFrom is external, the seven limited to the DATA
    /// mode group, and the three restricted to a single mode (FISTS, SKCC and OMISS).
    /// </summary>
    private static AwardProgramDef Rules(string code, string name, string sponsor,
                                         AwardRuleSpec rules) =>
        new(code, name, sponsor, "rules", rules);
}
