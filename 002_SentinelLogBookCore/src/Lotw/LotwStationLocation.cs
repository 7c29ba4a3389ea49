namespace SentinelLogBook.Core.Lotw
{
    /// <summary>
    /// Per-station location data for a LoTW upload. Some DXCC entities carry a
    /// country-specific subdivision set; those subdivision groups are modeled explicitly
    /// below.
    /// </summary>
    public sealed record LotwStationLocation
    {
        /// <summary>
        /// The operator's own callsign lives here, not on each contact, so every QSO signed under
        /// this location shares it.
        /// </summary>
        public required string Callsign { get; init; }
        /// <summary>
        /// Selects which subdivision group ForDxcc fills; any number outside the listed sets leaves
        /// every group null.
        /// </summary>
        public required int Dxcc { get; init; }

        /// <summary>
        /// Optional location fields stay null when unknown.
        /// </summary>
        public string? Gridsquare { get; init; }
        public int? Cqz { get; init; }
        public int? Ituz { get; init; }
        public string? Iota { get; init; }

        // Locational subdivision groups.
        public string? UsState { get; init; }
        /// <summary>
        /// Filled only for DXCC 6, 110 or 291, and only when a county is passed.
        /// </summary>
        public string? UsCounty { get; init; }
        /// <summary>
        /// ForDxcc reuses its state argument here for DXCC 1.
        /// </summary>
        public string? CaProvince { get; init; }
        /// <summary>
        /// Shared by five DXCC numbers, each taking the state argument.
        /// </summary>
        public string? RuOblast { get; init; }
        public string? CnProvince { get; init; }
        public string? AuState { get; init; }
        public string? JaPrefecture { get; init; }
        /// <summary>
        /// ForDxcc fills this from its county argument for DXCC 339.
        /// </summary>
        public string? JaCityGunKu { get; init; }
        /// <summary>
        /// Set from the state argument for both DXCC 5 and 224.
        /// </summary>
        public string? FiKunta { get; init; }

        // Park-to-Park.
        public string? UsPark { get; init; }
        /// <summary>
        /// ForDxcc never sets the park fields; callers set them with an object initializer or a
        /// with expression.
        /// </summary>
        public string? CaUsPark { get; init; }
        public string? DxUsPark { get; init; }

        /// <summary>
        /// Builds a location for a DXCC entity, populating only the subdivision set that entity
        /// uses.
        /// </summary>
        public static LotwStationLocation ForDxcc(
            string callsign,
            int dxcc,
            string? state = null,
            string? county = null,
            string? gridsquare = null,
            int? cqz = null,
            int? ituz = null,
            string? iota = null) =>
            (new LotwStationLocation { Callsign = callsign, Dxcc = dxcc, Gridsquare = gridsquare, Cqz = cqz, Ituz = ituz, Iota = iota }) switch
            {
                // United States, Alaska and Hawaii use the US state abbreviation and optional
                // county fields.
                var l when dxcc is 6 or 110 or 291 => l with { UsState = state, UsCounty = county },
                // Canada uses a province abbreviation.
                var l when dxcc == 1 => l with { CaProvince = state },
                // Russian entities use an oblast abbreviation.
                var l when dxcc is 15 or 54 or 61 or 126 or 151 => l with { RuOblast = state },
                // China uses a province abbreviation.
                var l when dxcc == 318 => l with { CnProvince = state },
                // Australia uses a state/territory abbreviation.
                var l when dxcc == 150 => l with { AuState = state },
                // Japan uses a prefecture and a city/gun/ku.
                var l when dxcc == 339 => l with { JaPrefecture = state, JaCityGunKu = county },
                // Finland and Aland Islands use a kunta code.
                var l when dxcc is 5 or 224 => l with { FiKunta = state },
                // Every other DXCC entity leaves these groups null.
                var l => l,
            };
    }
}
