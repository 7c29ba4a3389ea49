/*
 * Runs sync passes across the LoTW, Club Log, QRZ, eQSL, HamQTH and HRDLog channels and turns each
 * channel's outcome into a SyncChannelReport. A public entry point goes through the optional run
 * gate; RunUnlockedAsync then builds the merged settings once and runs each channel in turn
 * through the private RunChannelAsync, which checks and then updates that channel's circuit
 * breaker. Channel workers that return loose objects are normalised by ToChannel, which reads
 * their JSON shape. The operator found by Operator() picks both the credentials and the breaker
 * and gate slots used, so the same sweep under two operators uses separate state.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Settings;

namespace SentinelLogBook.Host.Services;

/// <summary>Drives the station sync channels — LoTW, eQSL, HamQTH, HRDLog, ClubLog and QRZ Logbook.</summary>
public sealed partial class SyncCoordinator
{
    public const int QrzInsertChunk = 150;

    public const int QrzInsertDelayMs = 1500;

    // Provider pull cursors that are not upload channels.
    private const string EqslPullCursor = "eqsl_pull";
    /// <summary>
    /// These two cursor names also serve as the Club Log and QRZ channel names in the channel lists
    /// and the dispatch switch.
    /// </summary>
    private const string ClublogPullCursor = "clublog";
    private const string QrzPullCursor = "qrz";

    private readonly IHttpClientFactory http;
    private readonly SettingsStore settings;
    private readonly LogbookDbContext db;
    private readonly QsoIngestService ingest;
    private readonly LogSyncTarget logSync;
    /// <summary>
    /// These optional services can each be null, and each null turns a feature off: no request
    /// lookup, global settings only, no gate (work runs directly) or no breaker (nothing is skipped
    /// or tripped).
    /// </summary>
    private readonly IHttpContextAccessor? httpCtx;
    private readonly StationDesk? desk;
    private readonly UserSecretsService? secrets;
    private readonly SyncRunGate? runGate;
    private readonly SyncBreakerRegistry? breaker;

    public SyncCoordinator(IHttpClientFactory http, SettingsStore settings, LogbookDbContext db, QsoIngestService ingest,
        LogSyncTarget logSync, IHttpContextAccessor? httpCtx = null, StationDesk? desk = null,
        UserSecretsService? secrets = null, SyncRunGate? runGate = null, SyncBreakerRegistry? breaker = null)
    {
        this.http = http;
        this.settings = settings;
        this.db = db;
        this.ingest = ingest;
        this.logSync = logSync;
        this.httpCtx = httpCtx;
        this.desk = desk;
        this.secrets = secrets;
        this.runGate = runGate;
        this.breaker = breaker;
    }

    /// <summary>
    /// Sources are checked in a fixed order: the background operator set for a scheduled run, then
    /// the signed-in account of the current HTTP request, then the station desk. The result is null
    /// only when all three are absent.
    /// </summary>
    private OperatorSession? Operator()
    {
        var session = BackgroundOperator.Value;                     // scheduler: the station's operator
        if (session is not null) return session;
        var http = httpCtx?.HttpContext;
        if (http is not null)
        {
            var account = AccountAuth.Current(http);                // the requesting browser
            if (account is not null) return account;
        }
        return desk?.Current;                                       // a manual LoTW upload still stamps the station call
    }

    /// <summary>Platform credentials come from the requesting operator's account — several operators can sync at once, each with their own.</summary>
    internal async Task<StationSettings> EffectiveSettingsAsync(CancellationToken ct)
    {
        // With no secrets service, or no operator found, the shared settings object is returned
        // itself and is not copied.
        StationSettings global = settings.Current;
        if (secrets is null) return global;
        var operatorSession = Operator();
        if (operatorSession is null) return global;                     // nobody signed in: station-wide as before
        var account = await secrets.GetSettingsAsync(operatorSession.UserId, ct)
                      ?? new UserPlatformSettings("auto");
        // The serialize-then-deserialize round trip makes a separate copy, so the per-operator
        // overrides below never change settings.Current for other callers.
        var merged = JsonSerializer.Deserialize<StationSettings>(JsonSerializer.Serialize(global))!;
        // Each credential field is replaced from the account even when the account's value is
        // empty. When no account row exists, the values come from the fallback object instead.
        merged.LotwUsername = account.LotwUsername;
        merged.LotwPassword = account.LotwPassword;
        merged.TqslPath = account.TqslPath;
        merged.TqslLocation = account.TqslLocation;
        merged.TqslPassword = account.TqslPassword;
        merged.ClublogEmail = account.ClublogEmail;
        merged.ClublogPassword = account.ClublogPassword;
        merged.ClublogCallsign = account.ClublogCallsign;
        merged.ClublogApiKey = account.ClublogApiKey;
        merged.QrzUsername = account.QrzUsername;
        merged.QrzPassword = account.QrzPassword;
        merged.QrzLogbookKey = account.QrzLogbookKey;
        merged.HamqthUsername = account.HamqthUsername;
        merged.HamqthPassword = account.HamqthPassword;
        merged.EqslUser = account.EqslUser;
        merged.EqslPassword = account.EqslPassword;
        merged.EqslQthNickname = account.EqslQthNickname;
        // HRDLog fields override only when the account holds a non-blank value; otherwise the
        // station's values stay. The callsign is trimmed and upper-cased, so " g4abc " becomes
        // "G4ABC".
        if (!string.IsNullOrWhiteSpace(account.HrdlogCallsign))
            merged.HrdlogCallsign = account.HrdlogCallsign.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(account.HrdlogCode)) merged.HrdlogCode = account.HrdlogCode;
        // The signed-in operator is the call to upload under — the station call is only the fallback.
        if (!string.IsNullOrWhiteSpace(account.OperatorCallsign))
            merged.BootstrapCallsign = account.OperatorCallsign.Trim().ToUpperInvariant();
        return merged;
    }

    /// <summary>Runs every enabled channel.</summary>
    public Task<SyncReport> RunAllAsync(CancellationToken ct, IProgress<string>? progress = null, bool respectBreaker = true, bool userDownload = false) =>
        ExclusiveReportAsync(token => RunUnlockedAsync(SyncPass.All, token, progress, respectBreaker), ct, "all", userDownload);

    /// <summary>
    /// The pull and push variants differ from RunAllAsync only in the SyncPass passed and in the
    /// pass name written on a cancelled or paused report.
    /// </summary>
    public Task<SyncReport> RunPullAsync(CancellationToken ct, IProgress<string>? progress = null, bool respectBreaker = true, bool userDownload = false) =>
        ExclusiveReportAsync(token => RunUnlockedAsync(SyncPass.Pull, token, progress, respectBreaker), ct, "pull", userDownload);

    public Task<SyncReport> RunPushAsync(CancellationToken ct, IProgress<string>? progress = null, bool respectBreaker = true, bool userDownload = false) =>
        ExclusiveReportAsync(token => RunUnlockedAsync(SyncPass.Push, token, progress, respectBreaker), ct, "push", userDownload);

    /// <summary>Sync that yields on cancellation instead of propagating it — one shape for all three of the "whole sweep" callers.</summary>
    private async Task<SyncReport> ExclusiveReportAsync(
        Func<CancellationToken, Task<SyncReport>> work, CancellationToken ct, string pass, bool userDownload)
    {
        // The filtered catch must come first. Cancellation of the caller's own token reports
        // "canceled"; any other OperationCanceledException, such as one raised by the gate's own
        // token, reports "paused".
        try { return await ExclusiveAsync(work, ct, userDownload); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            ActivityLog.Write("sync", "canceled");
            return new SyncReport { Ok = false, Pass = pass, Channels = new List<SyncChannelReport> { SyncChannelReport.Fail("sync", "canceled") } };
        }
        catch (OperationCanceledException)     // a user download pre-empted the background sweep
        {
            ActivityLog.Write("sync", "paused — a user download is first");
            return new SyncReport { Ok = false, Pass = pass, Channels = new List<SyncChannelReport> { SyncChannelReport.Fail("sync", "paused") } };
        }
    }

    /// <summary>Runs the work through the run gate so that no two downloads overlap. Without a gate the work runs directly.</summary>
    private Task<T> ExclusiveAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct, bool userDownload)
    {
        // Without an operator the gate slot is keyed by Guid.Empty, so all operator-less runs
        // share one slot.
        if (runGate is null) return work(ct);
        var operatorId = Operator()?.UserId ?? Guid.Empty;
        // userDownload chooses the gate's user path over its background path.
        return userDownload ? runGate.RunUserAsync(operatorId, work, ct) : runGate.RunBackgroundAsync(operatorId, work, ct);
    }

    private async Task<SyncReport> RunUnlockedAsync(SyncPass pass, CancellationToken ct, IProgress<string>? progress, bool respectBreaker)
    {
        // The lower-cased pass name ("all", "pull" or "push") is what SyncPolicy.Enabled matches
        // against.
        var passName = pass.ToString().ToLowerInvariant();
        // This array fixes the run order: LoTW first, HRDLog last.
        var channels = new[] { "lotw", ClublogPullCursor, QrzPullCursor, "eqsl", "hamqth", "hrdlog" };
        var rows = new List<SyncChannelReport>();
        ActivityLog.Write("sync", "start " + passName);

        // Settings are resolved once per sweep, so every channel in the pass uses the same
        // credentials even if they change mid-run.
        var s = await EffectiveSettingsAsync(ct);
        foreach (var channel in channels)
        {
            // A disabled channel still gets a Skip row, so the report lists all six channels
            // unless the loop breaks early.
            if (!SyncPolicy.Enabled(s, channel, passName))     // turned off in the settings
            { rows.Add(SyncChannelReport.Skip(channel)); continue; }

            progress?.Report("SYNC · " + channel.ToUpperInvariant());
            ActivityLog.Write("sync", "channel " + channel);
            try
            { rows.Add(await RunChannelAsync(channel, pass, progress, ct, s, respectBreaker)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A user download is first (or the operator stopped) — the rest waits its turn.
                var userId = Operator()?.UserId ?? Guid.Empty;
                // The gate is asked whether a user download for the same operator is waiting. That
                // decides whether the row reads "paused" or "canceled".
                var preempted = runGate?.UserIsWaiting(userId) == true;
                ActivityLog.Write(channel, preempted ? "paused — a user download is first" : "canceled");
                rows.Add(SyncChannelReport.Fail(channel, preempted ? "paused" : "canceled"));
                // Cancellation ends the loop, so later channels get no row at all. Any other
                // exception below is recorded and the loop moves on to the next channel.
                break;
            }
            catch (Exception ex)
            {
                ActivityLog.Write(channel, "fail " + ex.Message);
                rows.Add(SyncChannelReport.Fail(channel, ex.Message));
            }
        }

        // Ok is true only when every row, skipped rows included, reports Ok.
        var report = new SyncReport { Ok = rows.All(r => r.Ok), Pass = passName, Channels = rows };
        ActivityLog.Write("sync", report.ToString());
        SyncActivity.Record(report);                             // so the web UI's "last sync" line means something
        return report;
    }

    /// <summary>One channel, on demand — the per-channel sync button.</summary>
    public async Task<SyncChannelReport> RunChannelAsync(string channel, CancellationToken ct, bool respectBreaker = true, bool userDownload = false)
    {
        try
        {
            // A single channel runs with SyncPass.All and no progress sink, and merged settings
            // are resolved inside the gated work.
            return await ExclusiveAsync(async token =>
            {
                var settings = await EffectiveSettingsAsync(token);
                return await RunChannelAsync(channel, SyncPass.All, null, token, settings, respectBreaker);
            }, ct, userDownload);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            ActivityLog.Write("sync", "canceled " + channel);
            return SyncChannelReport.Fail(channel, "canceled");
        }
        // Any other failure (a host that cannot be reached, say) is the channel's failure, reported
        // as the whole run reports it, not a reply cut off after its headers.
        catch (Exception ex)
        {
            // This catch-all also takes an OperationCanceledException that did not come from ct,
            // reporting it with its own message.
            ActivityLog.Write("sync", "failed " + channel + ": " + ex.Message);
            return SyncChannelReport.Fail(channel, ex.Message);
        }
    }

    /// <summary>
    /// Runs one channel, honouring and then updating that channel's own circuit breaker.
    /// </summary>
    private async Task<SyncChannelReport> RunChannelAsync(
        string channel, SyncPass pass, IProgress<string>? progress, CancellationToken ct, StationSettings s, bool respectBreaker = true)
    {
        // Breaker state is kept per operator and channel, and Guid.Empty stands for no operator.
        var userId = Operator()?.UserId ?? Guid.Empty;

        // A channel that failed recently is skipped until its pause ends.  A
        // button the operator pressed (respectBreaker = false) is their own wish.
        if (respectBreaker && breaker is not null && !breaker.IsOpen(userId, channel))
        {
            // The skip happens only when respectBreaker is set and IsOpen returns false for this
            // operator and channel. The reason text joins the pause label, the pause end in UTC
            // and the stored failure reason.
            var state = breaker.GetState(userId, channel);
            var until = state.PausedUntil.ToString("yyyy-MM-dd HH:mmZ");
            var reason = $"{state.PauseLabel} until {until}: {state.Reason}";
            ActivityLog.Write(channel, "SKIP " + reason);
            return SyncChannelReport.Skip(channel, reason);
        }

        // The name is trimmed and lower-cased only for matching, so " LoTW " reaches the LoTW
        // branch; the breaker calls below use the channel string as passed.
        SyncChannelReport report = (channel ?? "").Trim().ToLowerInvariant() switch
        {
            "lotw" => await SyncLotwAsync(pass, progress, ct, s),
            ClublogPullCursor => await WrapAsync(ClublogPullCursor, () => SyncClublogAsync(s, pass, ct)),
            QrzPullCursor => await WrapAsync(QrzPullCursor, () => SyncQrzAsync(pass, ct, s)),
            "eqsl" => await WrapAsync("eqsl", () => SyncEqslAsync(pass, ct, s)),
            "hamqth" when pass != SyncPass.Pull => await WrapAsync("hamqth", () => SyncHamqthAsync(ct, s)),
            "hamqth" => SyncChannelReport.Skip("hamqth"),
            "hrdlog" => await WrapAsync("hrdlog", () => SyncHrdlogAsync(pass, ct, s)),
            _ => SyncChannelReport.Fail(channel ?? "", "unknown channel " + channel),
        };
        if (breaker is not null)
        {
            // Success or a skip clears the channel's failure state. Any other result trips it with
            // a pause kind read from the reason text.
            if (report.Ok || report.Skipped) breaker.Reset(userId, channel ?? "");
            else
            {
                var kind = ClassifyBreakerTrip(report.Reason);
                var state = breaker.Trip(userId, channel ?? "", kind, report.Reason ?? "unknown error");
                var until = state.PausedUntil.ToString("yyyy-MM-dd HH:mmZ");
                ActivityLog.Write(channel ?? "", $"circuit breaker → {state.PauseLabel} until {until} (fail #{state.FailCount})");
            }
        }
        return report;
    }

    /// <summary>Maps a failure's reason text onto the breaker's pause kinds.</summary>
    private static ChannelPauseKind ClassifyBreakerTrip(string? reason)
    {
        // Matching is on lower-cased substrings, so "HTTP 429 Too Many Requests" maps to Rate.
        var text = (reason ?? "").ToLowerInvariant();

        // Rate is tested before Auth, so a reason with both "429" and "401" counts as Rate.
        if (text.Contains("429") || text.Contains("rate") || text.Contains("too many"))
            return ChannelPauseKind.Rate;

        if (text.Contains("403") || text.Contains("401") || text.Contains("forbidden") || text.Contains("unauthorized") ||
            text.Contains("auth fail") || text.Contains("invalid api") || text.Contains("invalid password") ||
            text.Contains("access denied") || text.Contains("login failed") ||
            text.Contains("not a callsign") || text.Contains("registered email"))
            return ChannelPauseKind.Auth;

        // Anything unmatched, a null reason included, counts as a network failure.
        return ChannelPauseKind.Network;
    }

    /// <summary>Probes every channel in turn.</summary>
    public async Task<object> ProbeAllAsync(CancellationToken ct)
    {
        // Probes run one after another in the listed order, and each result is stored under its
        // channel name.
        var map = new Dictionary<string, object>();
        // "api" is probed with the channels but has no breaker entry; RememberProbe ignores it.
        foreach (var ch in new[] { "lotw", ClublogPullCursor, QrzPullCursor, "eqsl", "hamqth", "hrdlog", "api" })
            map[ch] = await RunProbeAsync(ch, ct);
        return new { ok = true, channels = map };
    }

    /// <summary>
    /// A successful probe closes the channel's circuit.
    /// </summary>
    private void RememberProbe(string channel, object result)
    {
        // A probe only ever resets a breaker. A failed probe leaves the existing pause as it is
        // and does not trip a new one.
        if (breaker is null) return;
        var name = (channel ?? "").Trim().ToLowerInvariant();
        if (name is "" or "api") return;
        var report = ToChannel(name, result);
        // A skipped probe leaves the breaker untouched, just like a failure.
        if (report.Skipped) return;
        var userId = Operator()?.UserId ?? Guid.Empty;
        if (report.Ok) breaker.Reset(userId, name);
    }

    /// <summary>Normalise a raw one-channel result into the shared SyncChannelReport shape.</summary>
    private static SyncChannelReport ToChannel(string channel, object one)
    {
        // Any result object is serialized and then re-read, so anonymous types and records from
        // the channel workers are read by property name.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(one));
        var root = doc.RootElement;
        // The parts report "ok" or "success"; a missing flag counts as success, only an explicit false is a failure.
        var ok = IsOk(root);
        // Either "bypass" or "skipped" set to JSON true marks the result skipped; other values
        // count as not skipped.
        var skipped = (root.TryGetProperty("bypass", out var by) && by.ValueKind == JsonValueKind.True) ||
                      (root.TryGetProperty("skipped", out var sk) && sk.ValueKind == JsonValueKind.True);
        // Some parts (Club Log, HRDLog) name their failure "error" rather than "reason".
        var reason = root.TryGetProperty("reason", out var r) ? r.GetString()
            : root.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null;
        // "created" wins over "imported". For example {"imported":5} gives 5 created, and a
        // missing or non-integer value gives 0.
        var c = root.TryGetProperty("created", out var cEl) && cEl.TryGetInt32(out var cv) ? cv
              : (root.TryGetProperty("imported", out var iEl) && iEl.TryGetInt32(out var iv) ? iv : 0);
        var u = root.TryGetProperty("updated", out var uEl) && uEl.TryGetInt32(out var uv) ? uv : 0;
        // {"push":{"uploaded":3}} and {"uploaded":3} both give 3; an "uploaded" key is checked
        // before "push".
        var up = 0;
        // Club Log and HRDLog name their upload result "push".
        if (root.TryGetProperty("uploaded", out var upEl) || root.TryGetProperty("push", out upEl))
        {
            // The upload result may be a plain number or an object holding its own "uploaded" count.
            if (upEl.ValueKind == JsonValueKind.Number && upEl.TryGetInt32(out var nv)) up = nv;
            else if (upEl.ValueKind == JsonValueKind.Object && upEl.TryGetProperty("uploaded", out var nEl) && nEl.TryGetInt32(out var xv)) up = xv;
        }
        // A skipped result has its created and updated counts forced to 0, but its uploaded count
        // is kept.
        return new SyncChannelReport { Channel = channel, Ok = ok, Skipped = skipped, Created = skipped ? 0 : c, Updated = skipped ? 0 : u, Uploaded = up, Reason = reason };
    }

    /// <summary>
    /// Applies the same ok/success rule as ToChannel to any object, through the same JSON round
    /// trip.
    /// </summary>
    private static bool ExtractOk(object obj)
    {
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(obj));
        return IsOk(doc.RootElement);
    }

    /// <summary>
    /// Only an explicit false fails: {"ok":true,"success":false} is a failure, while {} or
    /// {"ok":null} counts as success.
    /// </summary>
    private static bool IsOk(JsonElement root) =>
        !(root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.False)
        && !(root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.False);
    /// <summary>
    /// Returns the named top-level property's string value, or null when the property is absent.
    /// </summary>
    private static string? ExtractString(object obj, string field)
    {
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(obj));
        return doc.RootElement.TryGetProperty(field, out var v) ? v.GetString() : null;
    }

    /// <summary>
    /// Exceptions from work are not caught here; they reach the catch in RunUnlockedAsync or in the
    /// public RunChannelAsync.
    /// </summary>
    private static async Task<SyncChannelReport> WrapAsync(string channel, Func<Task<object>> work)
    {
        var one = await work();
        return ToChannel(channel, one);
    }

    /// <summary>LoTW: pull QSOs and QSLs into the primary log, then upload what is waiting.</summary>
    private async Task<SyncChannelReport> SyncLotwAsync(SyncPass pass, IProgress<string>? progress, CancellationToken ct, StationSettings s)
    {
        // Missing LoTW credentials are a skip, not a failure, so the breaker is reset rather than
        // tripped.
        if (string.IsNullOrWhiteSpace(s.LotwUsername) || string.IsNullOrWhiteSpace(s.LotwPassword))
            return SyncChannelReport.Skip("lotw", "no LoTW login");

        int created = 0, updated = 0, uploaded = 0;
        var org = await OrganizationQuery.RequireAsync(db.Organizations, ct);
        // The plan separates the primary log, where LoTW data and cursors live, from the log
        // currently open.
        var plan = await logSync.ResolveAsync(ct);

        if (pass != SyncPass.Push)
        {
            // These three reads from the primary log decide whether the QSO report is needed, or
            // whether only new QSLs are fetched.
            var qsoStored = await ReadCursorAtAsync(plan.Primary.Path, "lotw_qso", ct);
            var hasConfirmations = await ChannelHasConfirmationsAtAsync(plan.Primary.Path, "lotw", ct);
            var uploadWaiting = await LotwUploadWaitingAtAsync(plan.Primary.Path, ct);
            string? qsoFail = null;

            if (LotwReport.DownloadQsoReport(!string.IsNullOrWhiteSpace(qsoStored), hasConfirmations, uploadWaiting))
            {
                var qsoSince = await ResolveLotwSinceAsync(plan, "lotw_qso", ct);
                progress?.Report("LoTW · QSOs since " + qsoSince);
                ActivityLog.Write("lotw", "pull QSOs since " + qsoSince + (plan.CurrentIsPrimary ? "" : " → Principal"));
                var (qsoOk, qsoAdif, qsoError) = await DownloadLotwAsync(s, false, qsoSince, progress, ct);
                // A QSO download failure is held rather than returned, so the QSL download still
                // runs afterwards.
                if (!qsoOk) qsoFail = qsoError ?? "QSO download failed";
                else
                {
                    progress?.Report("LoTW · importing QSOs…");
                    var counts = await PullAdifAsync(plan, qsoAdif, "lotw", PullKind.QsoDump, progress, "LoTW · QSO ", ct);
                    // QSO counts are reported only when the open log is the primary one; QSL
                    // counts below are always added.
                    if (plan.CurrentIsPrimary)
                    {
                        created += counts.Created;
                        updated += counts.Updated;
                    }
                    // The QSO cursor is written only after a successful import, so a failed pull
                    // retries from the same point next time.
                    await WriteLotwCursorAsync(plan.Primary.Path, "lotw_qso", qsoAdif, "APP_LOTW_LASTQSORX", qsoSince, ct);
                    ActivityLog.Write("lotw", $"QSOs created={counts.Created} updated={counts.Updated} fail={counts.Failed} skipped={counts.Skipped}");
                }
            }
            else ActivityLog.Write("lotw", "QSOs skipped — new QSLs only");

            // The QSL cursor is resolved separately from the QSO cursor.
            var qslSince = await ResolveQslSinceAsync(plan, ct);
            var userId = Operator()?.UserId ?? Guid.Empty;
            // Pending uploads always force a fresh QSL download. Otherwise the gate's memory of
            // the last QSL cursor for this operator can skip a repeat fetch.
            if (!uploadWaiting && runGate is not null && runGate.LotwQslFresh(userId, qslSince))
            {
                progress?.Report("LoTW · QSLs already current");
                ActivityLog.Write("lotw", "QSLs skipped — same cursor downloaded moments ago (" + qslSince + ")");
            }
            else
            {
                progress?.Report("LoTW · QSLs since " + qslSince);
                ActivityLog.Write("lotw", "pull QSLs since " + qslSince);
                var (qslOk, qslAdif, qslError) = await DownloadLotwAsync(s, true, qslSince, progress, ct);
                if (!qslOk)
                {
                    var qslFail = qslError ?? "QSL download failed";
                    // When both reports failed, the two messages are joined, for example "QSO
                    // download failed; QSL download failed".
                    return SyncChannelReport.Fail("lotw", qsoFail is null ? qslFail : qsoFail + "; " + qslFail);
                }

                progress?.Report("LoTW · importing QSLs…");
                var counts = await PullAdifAsync(plan, qslAdif, "lotw", PullKind.QslDump, progress, "LoTW · QSL ", ct);
                created += counts.Created;
                updated += counts.Updated;
                var cursor = await WriteLotwCursorAsync(plan.Primary.Path, "lotw_qsl", qslAdif, "APP_LOTW_LASTQSL", qslSince, ct);
                // When the open log is not the primary one, the new QSL cursor is also written
                // through WriteCursorAsync.
                if (!plan.CurrentIsPrimary && cursor is not null)
                    await WriteCursorAsync("lotw_qsl", cursor, ct);
                // The new cursor is remembered in the gate so that a quick second sweep can skip
                // the QSL download.
                if (cursor is not null) runGate?.RememberLotwQsl(userId, cursor);
                ActivityLog.Write("lotw", $"QSLs created={counts.Created} updated={counts.Updated} fail={counts.Failed} skipped={counts.Skipped}");
                // A held QSO failure is returned after the QSLs are imported, and this return also
                // skips the upload step.
                if (qsoFail is not null) return SyncChannelReport.Fail("lotw", qsoFail);
            }
        }

        var ok = true;
        string? reason = null;
        // The upload step runs for the All and Push passes only.
        if (pass != SyncPass.Pull)
        {
            progress?.Report("LoTW · upload…");
            var upload = await UploadToLotwNativeAsync(org.Id, ct);
            uploaded = upload.Uploaded;
            ok = upload.Ok;
            // A failed upload keeps its reason, or a default one. A successful upload that sent
            // nothing keeps the upload's reason as a note, and any other success has no reason.
            reason = !upload.Ok ? upload.Reason ?? "LoTW upload failed"
                   : uploaded == 0 ? upload.Reason : null;
        }
        return new SyncChannelReport { Channel = "lotw", Ok = ok, Created = created, Updated = updated, Uploaded = uploaded, Reason = reason };
    }

    /// <summary>One LoTW report; a wide range that fails is retried as two halves, newest first.</summary>
    private async Task<(bool Ok, string? Adif, string? Error)> DownloadLotwAsync(
        StationSettings s, bool qsls, string since, IProgress<string>? progress, CancellationToken ct)
    {
        // The first try asks for the whole range at once, with no bounds of its own.
        var (ok, adif, error) = await FetchLotwAsync(s, qsls, since, null, null, progress, ct);
        // Slicing happens only after a failure, and only when LotwReport.IsWideRange accepts the
        // since value; otherwise the first result is returned as it is.
        if (ok || !LotwReport.IsWideRange(since, 60)) return (ok, adif, error);

        var from = DateOnly.Parse(LotwReport.SinceDate(since));
        var to = DateOnly.FromDateTime(DateTime.UtcNow);
        progress?.Report("LoTW · slicing " + from + " … " + to);
        ActivityLog.Write("lotw", $"full range failed ({error}); slicing {from} .. {to}");
        // With from on day N and today on day N+100, mid is N+50, so the slices are N+51 to N+100
        // and N to N+50.
        var mid = from.AddDays((to.DayNumber - from.DayNumber) / 2);

        // The recent half is fetched first, and its failure returns at once without trying the
        // older half.
        var (recentOk, recentAdif, recentError) = await DownloadLotwSlicedAsync(s, qsls, since, mid.AddDays(1), to, progress, ct);
        if (!recentOk) return (recentOk, recentAdif, recentError);
        var (olderOk, olderAdif, olderError) = await DownloadLotwSlicedAsync(s, qsls, since, from, mid, progress, ct);
        if (!olderOk) return (olderOk, olderAdif, olderError);
        // The halves are joined oldest first, whatever order they were fetched in.
        return (true, LotwReport.JoinAdif(new[] { olderAdif, recentAdif }), null);
    }
}
