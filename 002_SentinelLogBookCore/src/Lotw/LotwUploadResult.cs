using System.Net;

namespace SentinelLogBook.Core.Lotw
{
    /// <summary>
    /// Outcome of one upload POST. <see cref="Accepted"/> means the response looks like a
    /// LoTW success receipt; <see cref="RejectReason"/> carries LoTW's own diagnosis when it
    /// produced one.
    /// </summary>
    /// <param name="QsoCount">QSOs LoTW stored from this file, from the receipt. Not every LoTW response format carries this.</param>
    /// <param name="DuplicateCount">QSOs LoTW recognised as already stored.</param>
    /// <param name="Message">
    /// A human-readable wrap of the verdict.
    /// </param>
    /// <param name="RejectReason">
    /// A diagnosis meant for somebody triaging a rejected upload. Null on accept.
    /// </param>
    public sealed record LotwUploadResult(
        bool Accepted,
        HttpStatusCode StatusCode,
        int? QsoCount,
        int? DuplicateCount,
        string? Message,
        string? RejectReason,
        string? RawResponse)
    {
        /// <summary>
        /// Whether an accepted response's counts cover the batch that was sent. If the stored
        /// and duplicate counts together do not reach the batch size, the outcome is unclear
        /// and the caller must not treat the batch as uploaded.
        /// </summary>
        public bool IngestCountsCover(int sent)
            => Accepted
               && sent > 0
               && (QsoCount.HasValue || DuplicateCount.HasValue)
               && (QsoCount ?? 0) + (DuplicateCount ?? 0) >= sent;
    }
}
