/*
 * Waits until at least one account row exists, then runs a pull loop and a push loop side by side,
 * each sleeping and then calling its tick. The pull tick may take an automatic backup, runs the
 * shared operator sweep, and then refreshes the refs and CTY catalogs once their last stamp is a
 * week old. The push tick only runs the push-only sweep. Both ticks return at once while a system
 * restore is in progress. Last-run times are kept as round-trip timestamp strings in a JSON
 * dictionary file, which is read at the start of each pull tick and rewritten one key at a time
 * under a static lock.
 */
using SentinelLogBook.Core;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Settings;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Host.Workers;

/// <summary>Runs the station pull and push sweeps on their own cadences, together with
/// automatic backups and the weekly refs/CTY catalog refreshes.</summary>
public sealed class SyncSchedulerService : BackgroundService
{
    /// <summary>
    /// This is the first wait in both loops, so the first pull and first push each start 20 seconds
    /// after installation is detected.
    /// </summary>
    public const int StartupDelaySeconds = 20;

    private readonly IServiceScopeFactory _scopes;
    private readonly SettingsStore _settings;
    private readonly SystemRestoreGate _restore;
    private readonly OperatorSyncSweep _sweep;
    private readonly ILogger<SyncSchedulerService> _log;

    public SyncSchedulerService(IServiceScopeFactory scopes, SettingsStore settings, SystemRestoreGate restore,
        OperatorSyncSweep sweep, ILogger<SyncSchedulerService> log)
    {
        _scopes = scopes;
        _settings = settings;
        _restore = restore;
        _sweep = sweep;
        _log = log;
    }

    /// <summary>Pull and push run on independent cadences so a slow refs/CTY download
    /// or a long push sweep can never starve logbook synchronisation.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the service is cancelled during the wait, it returns without starting either loop.
        if (!await WaitForInstallationAsync(stoppingToken))
            return;
        // This completes only once both loops have exited on cancellation, because each loop
        // catches its tick's exceptions instead of ending.
        await Task.WhenAll(PullLoopAsync(stoppingToken), PushLoopAsync(stoppingToken));
    }

    /// <summary>Until the first account exists there is no one to sync with, so hold off
    /// until the initial installation has completed.</summary>
    private async Task<bool> WaitForInstallationAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A fresh scope per check means every poll gets its own context, and the scope is
            // disposed before the two-second delay.
            await using var scope = _scopes.CreateAsyncScope();
            if (await scope.ServiceProvider.GetRequiredService<AccountDbContext>().Users.AnyAsync(ct))
                return true;
            _log.LogInformation("sync scheduler waiting for initial installation");
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { return false; }
        }
        return false;
    }

    private async Task PullLoopAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("sync pull scheduler online");
        var first = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Settings are read on every pass, so a changed cadence applies from the next wait.
            // The clamp turns 0 into 1 minute and 5000 into 1440 minutes (one day).
            var delay = first
                ? TimeSpan.FromSeconds(StartupDelaySeconds)
                : TimeSpan.FromMinutes(Math.Clamp(_settings.Current.SyncPullMinutes, 1, 1440));
            first = false;
            try { await Task.Delay(delay, stoppingToken); }
            catch (OperationCanceledException) { break; }
            // The next delay starts after the tick ends, so the real period is the cadence plus
            // the tick's duration.
            try { await PullTickAsync(stoppingToken); }
            catch (Exception ex) { _log.LogWarning(ex, "scheduler pull tick failed"); }
        }
    }

    private async Task PushLoopAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("sync push scheduler online");
        var first = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = first
                ? TimeSpan.FromSeconds(StartupDelaySeconds)
                : TimeSpan.FromMinutes(Math.Clamp(_settings.Current.SyncPushMinutes, 1, 1440));
            first = false;
            try { await Task.Delay(delay, stoppingToken); }
            catch (OperationCanceledException) { break; }
            try { await PushTickAsync(stoppingToken); }
            catch (Exception ex) { _log.LogWarning(ex, "scheduler push tick failed"); }
        }
    }

    /// <summary>
    /// The steps run in this order: backup, pull sweep, last_sync stamp, refs, CTY. State is loaded
    /// once here, so the refs and CTY checks see the stamps as they stood before this tick.
    /// </summary>
    internal async Task PullTickAsync(CancellationToken ct)
    {
        if (_restore.IsSystemRestoring)
            return;

        var scfg = _settings.Current;
        var state = LoadState();

        await using var scope = _scopes.CreateAsyncScope();

        if (scfg.BackupAutoEnabled)
        {
            var hours = Math.Clamp(scfg.BackupAutoHours, 1, 720);
            // A missing or unparseable last_backup falls back to MinValue, which makes a backup
            // due at once. Example: with hours = 24, a backup at 10:00 yesterday and the time now
            // 11:00, 25 h ≥ 24 h, so a backup runs.
            var last = state.TryGetValue("last_backup", out var lb) && DateTimeOffset.TryParse(lb, out var parsed)
                ? parsed
                : DateTimeOffset.MinValue;
            if (DateTimeOffset.UtcNow - last >= TimeSpan.FromHours(hours))
            {
                try
                {
                    var vault = scope.ServiceProvider.GetRequiredService<VaultService>();
                    var result = await vault.BackupAsync("all", "both", ct);
                    // Only a successful backup is stamped, so a failed one is retried on the next
                    // pull tick.
                    if (result.Ok)
                    {
                        Stamp("last_backup");
                        _log.LogInformation("auto backup {Ok} files={Count}", result.Ok, result.Files.Count);
                    }
                    else
                        _log.LogWarning("auto backup {Ok} files={Count}", result.Ok, result.Files.Count);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Shutdown cancellation propagates to the loop. Every other backup error is
                    // logged and swallowed, so the pull sweep still runs.
                    throw;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "auto backup failed; station sync continues for every operator");
                }
            }
        }

        await _sweep.RunAsync("scheduler-pull", pushOnly: false, ct);

        // last_sync marks that the sweep fanned out at all.
        // Recorded even if individual operators failed inside the sweep.
        Stamp("last_sync");

        // Automatic refs + CTY refresh
        if (!state.TryGetValue("last_refs", out var lastRef) || !DateTimeOffset.TryParse(lastRef, out var lastRefAt) ||
            DateTimeOffset.UtcNow - lastRefAt >= RefsUpdate.Week)
        {
            try
            {
                var dbx = scope.ServiceProvider.GetRequiredService<LogbookDbContext>();
                // The download runs only while fewer than 5000 parks are stored. Otherwise
                // last_refs is never stamped, so once a week has passed this count query repeats
                // on every pull tick.
                if (await dbx.RefParks.CountAsync(ct) < 5000)
                {
                    var ht = scope.ServiceProvider.GetRequiredService<IHttpClientFactory>();
                    var reg = scope.ServiceProvider.GetRequiredService<LogRegistry>();
                    await RefsUpdate.RunAsync(ht, reg, dbx, ct);
                    Stamp("last_refs");
                    _log.LogInformation("official refs catalog updated");
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "official refs update failed"); }
        }

        // CTY is stamped after any successful return, whatever the added count is. A thrown error
        // leaves the old stamp, so the refresh is retried on the next tick.
        if (!state.TryGetValue("last_cty", out var lastCty) || !DateTimeOffset.TryParse(lastCty, out var lastCtyAt) ||
            DateTimeOffset.UtcNow - lastCtyAt >= RefsUpdate.Week)
        {
            try
            {
                var ht = scope.ServiceProvider.GetRequiredService<IHttpClientFactory>();
                var db = scope.ServiceProvider.GetRequiredService<LogbookDbContext>();
                var (added, source) = await ClubLogCtyRefresh.RefreshAsync(ht, db, ct);
                Stamp("last_cty");
                _log.LogInformation("CTY catalog updated added={Added} source={Source}", added, source);
            }
            catch (Exception ex) { _log.LogWarning(ex, "CTY update failed"); }
        }
    }

    /// <summary>Automatic push runs on its own cadence — outside PullTickAsync on purpose:
    /// a dead or slow push target must never stall the station's pull.</summary>
    private async Task PushTickAsync(CancellationToken ct)
    {
        if (_restore.IsSystemRestoring)
            return;
        await _sweep.RunAsync("scheduler-push", pushOnly: true, ct);
        // last_push marks that the push sweep fanned out at all.
        Stamp("last_push");
    }

    private static Dictionary<string, string> LoadState()
    {
        // A missing file, a read or parse error, or JSON null all give an empty dictionary, which
        // makes every scheduled job due.
        try { return File.Exists(RuntimePaths.SchedulerStateFile) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RuntimePaths.SchedulerStateFile)) ?? new() : new(); }
        catch (Exception) { return new(); }
    }

    private static readonly object StateGate = new();

    /// <summary>
    /// Writes one key's time: the pull and push loops run concurrently, so each reads the file afresh
    /// under one lock and changes only its own key.
    /// </summary>
    private static void Stamp(string key)
    {
        lock (StateGate)
        {
            var state = LoadState();
            // The "o" round-trip format is what DateTimeOffset.TryParse reads back in
            // PullTickAsync, with the offset preserved.
            state[key] = DateTimeOffset.UtcNow.ToString("o");
            SaveState(state);
        }
    }

    private static void SaveState(Dictionary<string, string> state)
    {
        RuntimePaths.EnsureRuntime();
        File.WriteAllText(RuntimePaths.SchedulerStateFile, System.Text.Json.JsonSerializer.Serialize(state));
    }
}
