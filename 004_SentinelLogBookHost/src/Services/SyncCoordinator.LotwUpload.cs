using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core.Catalog;
using SentinelLogBook.Core.Lotw;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Catalog;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Single consumer of HostWork signals. Each sync flow is local-half, then platform-half:
/// logUpload -> POST QSOs to the platform, store returned confirmations;
/// confirmationSync -> GET server-side confirmations and store them;
/// pollRequest -> GET an outbound request, execute it, POST the result;
/// poll timer -> GET new logbook.serve log/confirmation events and apply records;
/// lotwDownload -> pull your LoTW log-QSO report into the logbook.
/// </summary>
public sealed partial class SyncCoordinator
{
    /// <summary>
    /// Upload pending LoTW QSOs through the native cs-senders pipeline. No TQSL process is involved.
    ///
    /// The QSOs go out as the operator's own signed asserted-QSO file, so the only credential in play is
    /// the per-user CA-issued LoTW certificate. There is no platform credential, no dispatch and no
    /// certificate transfer. A host that is not running within an operator session simply does not get
    /// native upload: LoTW then waits for that operator's own host.
    /// </summary>
    private async Task<TqslUploadResult> UploadToLotwNativeAsync(Guid orgId, CancellationToken ct)
    {
        try
        {
            if (Operator() is not { } op)
                return new TqslUploadResult(false, 0, "no operator session — LoTW native signer requires a per-user session");
            if (secrets is null)
                return new TqslUploadResult(false, 0, "no per-user certificate store available");

            var certs = await secrets.ListCertificatesAsync(op.UserId, ct);
            if (certs.Count == 0)
                return new TqslUploadResult(false, 0, "no LoTW certificate uploaded");

            // Prefer the certificate whose own callsign claims the configured station call: an account
            // can hold both a maintainer cert and a user cert, and the signed STATION_CALLSIGN has to be
            // the one our TQSLTrust callsign binding will accept. Falls back to the best autoUpload
            // (currently-valid, newest) certificate so a mismatched-but-live cert still gets rejected by
            // LoTW itself rather than silently skipped here.
            var now = DateTimeOffset.UtcNow;
            var stationCallsign = (this.settings.Current.BootstrapCallsign ?? "").Trim();
            // The fallback order is: a certificate whose subject callsign matches the configured
            // call, then any currently valid one, then the first listed. An expired first
            // certificate can still be picked, and the validity window below then filters its QSOs
            // to nothing.
            var preferred = certs.FirstOrDefault(x => IdentityBinding.MatchesConfigured(x.Callsign, stationCallsign))
                ?? certs.FirstOrDefault(x => x.ValidFrom <= now && x.ValidTo > now)
                ?? certs[0];
            var encrypted = await secrets.DecryptCertificateAsync(op.UserId, preferred.Id, ct);
            if (encrypted is null)
                return new TqslUploadResult(false, 0, "certificate could not be decrypted");

            LotwCertificate? cert = null;
            try
            {
                try
                {
                    cert = LotwCertificate.LoadFromP12(encrypted);
                }
                catch (LotwCertificate.LoadException ex)
                {
                    return new TqslUploadResult(false, 0, $"could not load LoTW certificate: {ex.Message}");
                }

                // A configured station call overrides the certificate's subject callsign. The
                // certificate's call is used only when none is configured.
                var callsign = stationCallsign.Length > 0 ? stationCallsign : cert.SubjectCallsign;
                if (string.IsNullOrWhiteSpace(callsign))
                    return new TqslUploadResult(false, 0, "no station callsign configured");

                // The station's DXCC entity authorizes the signing certificate, so resolve it from the
                // callsign; the certificate's own DXCC is only a fallback.
                var resolved = DxccResolver.Resolve(callsign);
                // Station DXCC resolved from the callsign wins over the certificate's own DXCC,
                // and 0 means unknown. A callsign the resolver cannot place falls back to the
                // certificate, and if that is also missing the batch is refused rather than signed
                // with entity 0.
                var dxcc = resolved?.Adif ?? cert.Dxcc ?? 0;
                if (dxcc <= 0)
                    return new TqslUploadResult(false, 0,
                        $"could not resolve a DXCC entity for '{callsign}' — refusing to sign with an unknown DXCC");
                if (!cert.MatchesDxcc(dxcc))
                    return new TqslUploadResult(false, 0,
                        $"certificate DXCC does not match the station's DXCC entity ({dxcc}) — refusing to sign");

                // With no saved settings, an all-blank settings record is used, so the station
                // location carries only the callsign and DXCC.
                var settings = await secrets.GetSettingsAsync(op.UserId, ct)
                    ?? new UserPlatformSettings("auto", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", null, null, "", "", "", "", "");
                var location = LotwStationLocation.ForDxcc(
                    callsign,
                    dxcc,
                    settings.StationUsState,
                    settings.StationUsCounty,
                    settings.StationGridsquare,
                    settings.StationCqz,
                    settings.StationItuz);

                // Re-arm QSOs that an earlier run dropped from the file while their time was still
                // future, so a clock/QSO-time skew collects them after the boundary instead of
                // stranding them pending forever behind the idempotent uploaded gate (2026-07-04).
                var requeued = await RequeueLotwDroppedAsFutureAsync(orgId, ct);
                if (requeued > 0)
                    ActivityLog.Write("lotw", $"requeue {requeued} marked uploaded while QSO time was still in the future");

                // A QSO whose LoTW confirmation is already uploaded, confirmed, verified or sent is
                // never uploaded again.
                var doneStatuses = new[] { "uploaded", "confirmed", "verified", "sent" };
                // A QSO with any LoTW confirmation in a done status is excluded. A queued, failed
                // or absent LoTW confirmation leaves it pending.
                var queryQsos = db.Qsos
                    .AsNoTracking()
                    .Where(q => q.OrganizationId == orgId)
                    .Where(q => !q.Confirmations.Any(c => c.Channel == "lotw" && doneStatuses.Contains(c.Status)));
                var allPending = await queryQsos
                    .Select(q => new
                    {
                        q.Id,
                        q.ContactedCall,
                        q.Band,
                        q.BandRx,
                        q.Mode,
                        q.Submode,
                        q.StartUtc,
                        q.FreqHz,
                        q.FreqRxHz,
                        q.PropMode,
                        q.SatName,
                    })
                    .ToListAsync(ct);

                if (allPending.Count == 0)
                {
                    ActivityLog.Write("lotw", $"native upload nothing pending cert={cert.SubjectCallsign}");
                    return new TqslUploadResult(true, 0, "nothing pending");
                }

                // LoTW only accepts signed QSOs whose timestamp falls inside the signing certificate's
                // validity, so confine each file to that window rather than trusting a server-side window
                // assumed to match the operator's cert. The window-excluded remainder stays queued and goes
                // out with a later certificate (CH-1-L2).
                var inWindow = allPending
                    .Where(q => cert.CoversQsoDate(q.StartUtc))
                    .ToList();
                if (inWindow.Count == 0)
                {
                    ActivityLog.Write("lotw", $"native upload pending={allPending.Count} outside certificate date window");
                    return new TqslUploadResult(true, 0, "nothing pending inside certificate date window");
                }

                var current = inWindow
                    .Where(q => q.StartUtc <= now)
                    .ToList();
                var excludedCount = inWindow.Count - current.Count;
                if (excludedCount > 0)
                    ActivityLog.Write("lotw", $"native upload waiting={excludedCount} until QSO time is current");

                // A QSO queued within the last LotwQueueHold is skipped so a file LoTW took
                // without counts is not resent before its QSO report arrives. Queued rows with no
                // SentAt are never held, so they become eligible again at once.
                var holdFrom = now - LotwQueueHold;
                var heldQsoIds = await db.QsoConfirmations
                    .AsNoTracking()
                    .Where(c => c.Channel == "lotw" && c.Status == "queued")
                    .Select(c => new { c.QsoId, c.SentAt })
                    .ToListAsync(ct);
                var recentlyQueued = heldQsoIds
                    .Where(c => c.SentAt.HasValue && c.SentAt.Value > holdFrom)
                    .Select(c => c.QsoId)
                    .ToHashSet();

                // The queued-status lookup is not filtered by organization, but intersecting with
                // this org's QSO ids keeps the hold scoped correctly.
                var pending = current.Where(q => !recentlyQueued.Contains(q.Id)).ToList();
                var held = current.Count - pending.Count;
                if (held > 0)
                    ActivityLog.Write("lotw", $"native upload held={held} waiting for LoTW QSO report");
                // Both the future-time and the held cases report success with zero uploaded, so
                // the caller does not treat waiting as a failure.
                if (pending.Count == 0)
                {
                    // Nothing new this cycle: all are still held / waiting on QSO time to reach "now".
                    if (held > 0)
                        return new TqslUploadResult(true, 0, "waiting for LoTW QSO report");
                    return new TqslUploadResult(true, 0, "waiting until QSO time is not in the future");
                }

                ActivityLog.Write("lotw", $"native upload pending={allPending.Count} inWindow={inWindow.Count} ready={pending.Count} cert={cert.SubjectCallsign}");
                var signable = pending
                    .Select(q => new LotwQso
                    {
                        Call = q.ContactedCall,
                        Band = q.Band,
                        Mode = Core.Radio.Modes.ForLotw(q.Mode, q.Submode),
                        QsoTimeUtc = q.StartUtc,
                        BandRx = string.IsNullOrWhiteSpace(q.BandRx) ? null : q.BandRx,
                        FreqMhz = q.FreqHz / 1_000_000.0,
                        FreqRxMhz = q.FreqRxHz / 1_000_000.0,
                        PropMode = string.IsNullOrWhiteSpace(q.PropMode) ? null : q.PropMode,
                        SatName = string.IsNullOrWhiteSpace(q.SatName) ? null : q.SatName,
                    })
                    .ToList();

                LotwSignedLog signed;
                try
                {
                    // A signing failure returns before any HTTP call, so nothing is sent and
                    // nothing changes state.
                    signed = LotwSigner.Sign(cert, location, signable);
                }
                catch (Exception ex)
                {
                    return new TqslUploadResult(false, 0, $"signing failed: {ex.Message}");
                }

                var http = this.http.CreateClient();
                var uploader = new LotwUploader(http);
                var result = await uploader.UploadAsync(signed.Tq8, callsign, ct);
                // These ids are captured before the reply is checked, so every status change below
                // covers exactly the signed batch.
                var uploadedIds = pending.Select(q => q.Id).ToArray();
                // On a rejected file no status is changed, and every QSO in the batch stays
                // pending for the next run.
                if (!result.Accepted)
                {
                    ActivityLog.Write("lotw", $"native upload rejected: {result.RejectReason ?? "unknown"}");
                    return new TqslUploadResult(false, 0, result.RejectReason ?? "LoTW rejected the upload");
                }

                // "File accepted" is not "QSO ingested": LoTW can take the file and
                // still ingest zero QSOs -- a stale certificate the web form calls "Authentication failed",
                // or an unrecognized TQSL/certificate. Marking those `uploaded` is what permanently froze
                // the LoTW status. Only an ingest that positively reports the batch counts as done.
                var summary = string.IsNullOrWhiteSpace(result.Message)
                    ? LotwUploader.DiagnosticSnippet(result.RawResponse)
                    : result.Message;
                ActivityLog.Write("lotw", $"native upload accepted n={uploadedIds.Length} added={result.QsoCount} dup={result.DuplicateCount} {summary}");
                // Only a reply whose ingest counts cover every submitted row marks the batch
                // uploaded. Once marked, the pending query excludes those QSOs for good, so a
                // false positive here would strand them.
                if (result.IngestCountsCover(uploadedIds.Length))
                {
                    await MarkChannelUploadedAsync(uploadedIds, "lotw", ct);
                    return new TqslUploadResult(true, uploadedIds.Length, null);
                }
                // LoTW ingested none, counted none of the submitted rows, or reported more than were
                // sent. Typed or marker-less responses can omit counts entirely; queue it for the
                // normal retry/status-check path instead of guessing and permanently freezing the wall.
                if (result.QsoCount is null && result.DuplicateCount is null)
                {
                    await MarkChannelQueuedAsync(uploadedIds, "lotw", ct);
                    ActivityLog.Write("lotw", $"native upload queued n={uploadedIds.Length} — waiting for LoTW QSO report");
                    return new TqslUploadResult(true, 0, "queued, waiting for LoTW QSO report");
                }
                // Counts were reported but did not cover the batch. Nothing is marked, so every
                // row stays pending and the whole batch is retried next cycle. For example, 5 sent
                // with added=3 and dup=0 leaves all 5 pending.
                var added = result.QsoCount ?? 0;
                var dup = result.DuplicateCount ?? 0;
                var note = $"LoTW accepted the file but ingested {added} (duplicates {dup}) of {uploadedIds.Length} — leaving pending to retry";
                ActivityLog.Write("lotw", note);
                return new TqslUploadResult(false, 0, note);
            }
            finally
            {
                // The loaded certificate holds key material and is disposed on every exit path,
                // including the early returns after it is loaded.
                cert?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any other exception is turned into a failed result instead of being thrown to the
            // coordinator's loop.
            return new TqslUploadResult(false, 0, ex.Message);
        }
    }
}

/// <summary>What a native LoTW upload did: whether it went through, how many QSOs LoTW took, and why not.</summary>
public sealed record TqslUploadResult(bool Ok, int Uploaded, string? Reason);
