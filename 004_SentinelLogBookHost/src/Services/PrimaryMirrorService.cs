/*
 * Copies a user's extra logbook into their primary logbook as background jobs. Enqueue stores each
 * job in a dictionary, writes it to a JSON file and pushes only its id onto a channel. A consumer
 * reads Reader and calls ExecuteAsync, which runs the job inside the load balancer's
 * RunExclusiveAsync. RunJobAsync imports the ADIF snapshot through scoped services, may rebuild
 * the master database, persists every state change, mails the outcome and deletes the snapshot on
 * success. Recover reloads job files at startup, keeping finished jobs for display and re-queuing
 * unfinished ones whose snapshot still exists.
 */
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Mail;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

/// <summary>
/// Snapshot of one primary-mirror job for the UI banner (survives a page reload). <see cref="Id"/>
/// lets a reloaded tab resume polling the right job instead of re-enqueueing a fresh copy.
/// </summary>
public sealed class PrimaryMirrorJobStatus
{
    /// <summary>Queue key.</summary>
    public Guid Id { get; init; }

    /// <summary>
    /// <c>queued</c>, <c>waiting_load</c>, <c>running</c>, <c>done</c> or <c>failed</c>.
    /// </summary>
    public string State { get; init; } = "queued";

    /// <summary>
    /// Free text for the banner: the latest progress report while importing, or the exception
    /// message after a failure.
    /// </summary>
    public string Detail { get; init; } = "";

    public int Done { get; init; }
    public int Total { get; init; }
    public int Copied { get; init; }
    public int Failed { get; init; }
    /// <summary>
    /// True when the job carries a non-blank completion address.
    /// </summary>
    public bool Mail { get; init; }

    public string ExtraName { get; init; } = "";

    public DateTimeOffset EnqueuedUtc { get; init; }

    /// <summary>
    /// Set only when the job ends as done or failed; stays null while it is queued or running.
    /// </summary>
    public DateTimeOffset? FinishedUtc { get; init; }

    public string? Error { get; init; }
}

/// <summary>
/// A queued extra-logbook → <b>primary</b> mirror. Runs in the background queue — never in an HTTP request.
/// </summary>
public sealed class PrimaryMirrorJob
{
    /// <summary>Stable across crash recovery as long as the ADIF file remains.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Used to hydrate the background session and to limit ForUser and ListForUser to the job's
    /// owner.
    /// </summary>
    public required Guid UserId { get; init; }
    public required string Username { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>Identifies the source extra logbook.</summary>
    public required string ExtraPath { get; init; }
    public required string ExtraSlug { get; init; }
    public required string ExtraName { get; init; }
    public required string PrimaryPath { get; init; }

    /// <summary>
    /// Passed unchanged to the ADIF import as its source argument.
    /// </summary>
    public required string Source { get; init; }

    /// <summary>
    /// ADIF snapshot of the extra that the job imports; deleted once the copy is done.
    /// </summary>
    public required string AdifPath { get; init; }

    /// <summary>
    /// Only written to the activity log when the job is queued; the run itself never reads it.
    /// </summary>
    public int Imported { get; init; }

    /// <summary>Completion mail address. Null / blank = no mail.</summary>
    public string? Email { get; init; }

    // Live progress — mutated only while running.
    public int Done { get; set; }
    public int Total { get; set; }
    public int Copied { get; set; }
    public int Failed { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public string? Error { get; set; }

    /// <summary>Rebuild the master database after the copy.</summary>
    public bool RebuildMaster { get; init; } = true;

    /// <summary>
    /// ListForUser orders by this, newest first.
    /// </summary>
    public DateTimeOffset EnqueuedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Reset to "queued" when a run is canceled or a job is recovered after restart.
    /// </summary>
    public string State { get; set; } = "queued";

    public string Detail { get; set; } = "";

    /// <summary>
    /// Copies the mutable job into an init-only snapshot, so callers keep a fixed view while the
    /// worker goes on changing the job.
    /// </summary>
    public PrimaryMirrorJobStatus ToStatus() => new()
    {
        Id = Id,
        State = State,
        Detail = Detail,
        Done = Done,
        Total = Total,
        Copied = Copied,
        Failed = Failed,
        Mail = !string.IsNullOrWhiteSpace(Email),
        ExtraName = ExtraName,
        EnqueuedUtc = EnqueuedUtc,
        FinishedUtc = FinishedUtc,
        Error = Error
    };
}

/// <summary>
/// A serial queue that copies an extra logbook into that user's primary logbook.
/// Jobs are persisted as JSON and recovered after a restart.
/// </summary>
public sealed class PrimaryMirrorQueue
{
    /// <summary>
    /// The same compact options are used to write and to read job files, so a persisted job
    /// deserializes back into the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly IServiceScopeFactory _scopes;
    private readonly StationLoadBalancer _load;
    private readonly IStationMailer _mailer;
    private readonly SettingsStore _settings;
    private readonly ILogger<PrimaryMirrorQueue> _log;
    /// <summary>
    /// Carries only job ids; ExecuteAsync looks the job up in _jobs, so an id is useful only once
    /// its job is in the dictionary.
    /// </summary>
    private readonly Channel<Guid> _channel = Channel.CreateUnbounded<Guid>();
    /// <summary>
    /// Holds every enqueued or recovered job, finished ones included, for status lookups; the shown
    /// code never removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PrimaryMirrorJob> _jobs = new();

    public PrimaryMirrorQueue(
        IServiceScopeFactory scopes,
        StationLoadBalancer load,
        IStationMailer mailer,
        SettingsStore settings,
        ILogger<PrimaryMirrorQueue> log)
    {
        _scopes = scopes;
        _load = load;
        _mailer = mailer;
        _settings = settings;
        _log = log;
    }

    public ChannelReader<Guid> Reader => _channel.Reader;

    /// <summary>Persist first, then queue — never a book sitting only in memory before submit returns.</summary>
    public PrimaryMirrorJobStatus Enqueue(PrimaryMirrorJob job)
    {
        Directory.CreateDirectory(RuntimePaths.JobsDir);
        // The job goes into the dictionary and onto disk before its id is written, so the consumer
        // always finds it and a restart can recover it.
        _jobs[job.Id] = job;
        Persist(job);
        if (!_channel.Writer.TryWrite(job.Id)) throw new InvalidOperationException("mirror queue closed");
        ActivityLog.Write("mirror", $"queued extra={job.ExtraSlug} user={job.Username} n={job.Imported} mail={(string.IsNullOrWhiteSpace(job.Email) ? "no" : "yes")}");
        return job.ToStatus();
    }

    /// <summary>
    /// Returns null both for an unknown id and for another user's job, so a caller cannot tell the
    /// two apart.
    /// </summary>
    public PrimaryMirrorJobStatus? ForUser(Guid id, Guid userId) =>
        _jobs.TryGetValue(id, out var j) && j.UserId == userId ? j.ToStatus() : null;

    /// <summary>Recent mirror jobs for this user (banner list).</summary>
    public IReadOnlyList<PrimaryMirrorJobStatus> ListForUser(Guid userId) =>
        _jobs.Values.Where(j => j.UserId == userId).OrderByDescending(j => j.EnqueuedUtc).Take(20).Select(j => j.ToStatus()).ToArray();

    /// <summary>Re-queue unfinished mirrors after restart while their ADIF snapshot still exists.</summary>
    public void Recover()
    {
        var dir = RuntimePaths.JobsDir;
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var job = JsonSerializer.Deserialize<PrimaryMirrorJob>(File.ReadAllText(f), Json);
                if (job is null) continue;
                // Finished jobs are loaded only so the banner can show them; they are not run
                // again.
                if (job.State is "done" or "failed")
                {
                    _jobs[job.Id] = job;
                    continue;
                }
                // An unfinished job without its ADIF snapshot is skipped entirely and does not
                // appear in any list.
                if (!File.Exists(job.AdifPath)) continue;
                // A job caught in waiting_load or running at shutdown starts over from queued.
                job.State = "queued";
                job.Detail = "recovered";
                _jobs[job.Id] = job;
                _channel.Writer.TryWrite(job.Id);
                ActivityLog.Write("mirror", $"recovered extra={job.ExtraSlug} user={job.Username}");
            }
            catch (Exception ex)
            {
                // A job file that is unreadable or malformed is logged and skipped, so recovery
                // continues with the other files.
                _log.LogWarning(ex, "could not recover mirror job {File}", f);
            }
        }
    }

    public async Task ExecuteAsync(Guid id, CancellationToken ct)
    {
        // An id with no job in the dictionary is ignored.
        if (!_jobs.TryGetValue(id, out var job)) return;
        await _load.RunExclusiveAsync(() => RunJobAsync(job, ct), ct).ConfigureAwait(false);
    }

    private async Task RunJobAsync(PrimaryMirrorJob job, CancellationToken ct)
    {
        // Persisted before waiting, so a reloaded page shows the job as waiting rather than
        // queued.
        job.State = "waiting_load"; job.Detail = "waiting for a quiet station"; Persist(job);
        await _load.WaitUntilQuietAsync(ct).ConfigureAwait(false);

        job.State = "running"; job.Detail = "copying to primary";
        Persist(job);
        ActivityLog.Write("mirror", $"start extra={job.ExtraSlug} user={job.Username}");

        try
        {
            var adif = await File.ReadAllTextAsync(job.AdifPath, ct).ConfigureAwait(false);
            using var scope = _scopes.CreateScope();
            var ingest = scope.ServiceProvider.GetRequiredService<QsoIngestService>();
            var accounts = scope.ServiceProvider.GetRequiredService<AccountService>();
            var session = await accounts.HydrateForBackgroundAsync(job.UserId, ct).ConfigureAwait(false);
            // With no hydrated session the import runs without a background operator, and the
            // master rebuild below is skipped.
            using var _ = session is null ? null : BackgroundOperator.Use(session);

            // Each progress report is parsed for "done/total" counts and also stored verbatim as
            // the detail.
            var progress = new Progress<string>(text => { ParseProgress(text, job); job.Detail = text; });

            // Import the ADIF snapshot of the extra into the primary logbook.
            var counts = await ingest.ImportAdifIntoAsync(
                job.PrimaryPath, adif, job.Source, confirmationsOnly: false, progress, ct).ConfigureAwait(false);

            // Created and updated records both count as copied; for example 40 created plus 5
            // updated gives 45.
            job.Copied = counts.Created + counts.Updated;
            job.Failed = counts.Failed;
            // Keeps the larger of the progress total and the processed count, so the total never
            // drops below what the progress reports showed.
            job.Total = Math.Max(job.Total, counts.Processed);
            job.Done = counts.Processed;

            // The copied records join the master pool — rebuild so Search/Dashboard/Export reflect them.
            if (job.RebuildMaster && session is not null)
            {
                job.Detail = "rebuilding master";
                Persist(job);
                // The station is checked for quiet again, because the import may have taken long
                // enough for load to return.
                await _load.WaitUntilQuietAsync(ct).ConfigureAwait(false);
                // A failed rebuild is only logged; the copy itself still finishes as done.
                try { await scope.ServiceProvider.GetRequiredService<MasterDbService>().RebuildAsync(job.UserId, ct).ConfigureAwait(false); }
                catch (Exception ex) { _log.LogWarning(ex, "master rebuild after extra→primary mirror failed for {User}", job.Username); }
            }

            // The done state is persisted before mailing and before the snapshot is deleted.
            job.State = "done"; job.Detail = "copied"; job.FinishedUtc = DateTimeOffset.UtcNow;
            Persist(job);
            ActivityLog.Write("mirror", $"done extra={job.ExtraSlug} user={job.Username} copied={job.Copied} failed={job.Failed}");
            await TryMailAsync(job, ok: true, ct).ConfigureAwait(false);
            // Only a successful run deletes the snapshot; a failed job keeps its file, but Recover
            // does not re-queue failed jobs.
            TryDeleteAdif(job);
        }
        catch (OperationCanceledException)
        {
            // The job is persisted as queued and the snapshot is left in place, so Recover
            // re-queues it on the next start; rethrowing lets cancellation propagate.
            job.State = "queued"; job.Detail = "canceled — will retry"; Persist(job);
            throw;
        }
        catch (Exception ex)
        {
            job.State = "failed"; job.Error = ex.Message; job.Detail = ex.Message; job.FinishedUtc = DateTimeOffset.UtcNow;
            Persist(job);
            ActivityLog.Write("mirror", $"fail extra={job.ExtraSlug} user={job.Username} {ex.Message}");
            _log.LogWarning(ex, "extra→primary mirror failed for {User} {Extra}", job.Username, job.ExtraSlug);
            // The failure mail uses the stored error message.
            await TryMailAsync(job, ok: false, ct).ConfigureAwait(false);
        }
    }

    private async Task TryMailAsync(PrimaryMirrorJob job, bool ok, CancellationToken ct)
    {
        // A blank address means no mail is sent.
        if (string.IsNullOrWhiteSpace(job.Email)) return;
        // A blank configured origin falls back to a fixed default; a configured one is trimmed.
        var origin = string.IsNullOrWhiteSpace(_settings.Current.MailPublicOrigin)
            ? "https://sentinel.example" : _settings.Current.MailPublicOrigin.Trim();
        try
        {
            var msg = ok
                ? PrimaryMirrorMail.Finished(job.Email!, job.DisplayName, job.ExtraName, job.Copied, job.Failed, origin)
                : PrimaryMirrorMail.Failed(job.Email!, job.DisplayName, job.ExtraName, job.Error ?? "error", origin);
            await _mailer.SendAsync(msg, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A mail failure is only logged and does not change the job's state.
            _log.LogWarning(ex, "mirror completion mail failed for {User}", job.Username);
            ActivityLog.Write("mirror", $"mail fail user={job.Username} {ex.Message}");
        }
    }

    /// <summary>
    /// Splits on the first slash: "120/500" sets Done to 120 and Total to 500, while "1/2/3" fails
    /// to parse its second part and text such as "rebuilding" changes nothing.
    /// </summary>
    private static void ParseProgress(string text, PrimaryMirrorJob job)
    {
        var parts = (text ?? "").Split('/', 2);
        if (parts.Length == 2 && int.TryParse(parts[0], out var d) && int.TryParse(parts[1], out var t))
        { job.Done = d; job.Total = t; }
    }

    /// <summary>
    /// Writes to a ".tmp" file, copies it over the job file named by the id without hyphens, then
    /// removes the temporary file.
    /// </summary>
    private static void Persist(PrimaryMirrorJob job)
    {
        try
        {
            Directory.CreateDirectory(RuntimePaths.JobsDir);
            var path = Path.Combine(RuntimePaths.JobsDir, job.Id.ToString("N") + ".json");
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(job, Json));
            File.Copy(tmp, path, overwrite: true);
            File.Delete(tmp);
        }
        catch (Exception) { /* keep the in-memory job running even if a state file write fails */ }
    }

    /// <summary>
    /// Errors while deleting the snapshot are ignored.
    /// </summary>
    private static void TryDeleteAdif(PrimaryMirrorJob job) { try { File.Delete(job.AdifPath); } catch (Exception) { } }
}
