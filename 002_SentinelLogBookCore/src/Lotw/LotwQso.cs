using System;

namespace SentinelLogBook.Core.Lotw
{
    /// <summary>
    /// One contact as LoTW sees it. The caller's callsign is not a per-QSO concern; it
    /// belongs to the station location.
    /// </summary>
    public sealed record LotwQso
    {
        /// <summary>
        /// The other station's callsign.
        /// </summary>
        public required string Call { get; init; }

        /// <summary>Band, ADIF token (<c>2m</c>, <c>2190m</c>).</summary>
        public required string Band { get; init; }

        /// <summary>Mode token, ADIF (<c>CW</c>, <c>USB</c>).</summary>
        public required string Mode { get; init; }

        /// <summary>Contact time in UTC.</summary>
        public required DateTimeOffset QsoTimeUtc { get; init; }

        /// <summary>
        /// Receive band for split or cross-band contacts; null means the same band as Band.
        /// </summary>
        public string? BandRx { get; init; }
        /// <summary>
        /// Frequencies are in megahertz, so 144.2 MHz is stored as 144.2, not in hertz or
        /// kilohertz.
        /// </summary>
        public double? FreqMhz { get; init; }
        public double? FreqRxMhz { get; init; }

        /// <summary>Propagation mode (e.g. <c>F2</c>, <c>TR</c>); null when not set.</summary>
        public string? PropMode { get; init; }

        /// <summary>Satellite name (e.g. <c>AO-7</c>); null when not set.</summary>
        public string? SatName { get; init; }
    }
}
