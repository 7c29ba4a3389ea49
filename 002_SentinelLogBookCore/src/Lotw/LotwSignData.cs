using System.Collections.Generic;

namespace SentinelLogBook.Core.Lotw
{
    /// <summary>
    /// One contact with its signature-data block and its base64-encoded signature.
    /// </summary>
    public sealed record LotwSignedQso(LotwQso Qso, string SignData, string SignatureBase64);

    /// <summary>
    /// The signed TQ8 archive bytes plus the individually signed QSOs.
    /// </summary>
    /// <param name="Gabbi">Rendered GABBI document.</param>
    /// <param name="Tq8">The TQ8 archive bytes.</param>
    /// <param name="Qsos">The signed QSOs, each with its signature-data block and
    /// signature.</param>
    public sealed record LotwSignedLog(string Gabbi, byte[] Tq8, IReadOnlyList<LotwSignedQso> Qsos);
}
