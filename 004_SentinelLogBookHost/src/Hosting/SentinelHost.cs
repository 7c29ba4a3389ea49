/*
 * Builds the web daemon from the saved settings, then starts and advertises it. Build reads the
 * SettingsStore once and picks the listen address and port, which it keeps in the static BindUrl
 * and ListenUrls. It then registers the singletons, scoped services and hosted workers and maps
 * the routes. StartAsync must run on the built app afterwards: it prepares the accounts database
 * and log registry, starts Kestrel, and only then writes the URL and pid files that HostControl
 * reads. ClearAdvertise deletes those two files again.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Core;
using SentinelLogBook.Core.Logs;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Interceptors;
using SentinelLogBook.Data.Seed;
using SentinelLogBook.Host.Api;
using SentinelLogBook.Host.Auth;
using SentinelLogBook.Host.Mail;
using SentinelLogBook.Host.Services;
using SentinelLogBook.Host.Settings;
using SentinelLogBook.Host.Workers;

namespace SentinelLogBook.Host;

/// <summary>
/// Builds and starts the logbook daemon: settings first, Kestrel on ApiHost:ApiPort, every service the
/// routes and workers take, the three workers and the primary-mirror worker, then MapSentinel. Start
/// prepares the accounts database and the log registry (and in station mode the local station
/// user) and advertises the bound URL and the process id for the console.
/// </summary>
public static class SentinelHost
{
    /// <summary>An SLB import may stream up to 64 GiB plus its manifest (SlbUploadReader's limit).</summary>
    private const long MaxRequestBody = 64L * 1024 * 1024 * 1024 + 1024 * 1024;

    /// <summary>How many ports past ApiPort a non-strict binding tries (the console scans 8000-8029).</summary>
    private const int PortWalk = 30;

    public static string BindUrl { get; private set; } = "";
    /// <summary>
    /// BindUrl first, then, for a wildcard bind only, one URL per LAN IPv4 address on the same
    /// port; for a specific address it holds just BindUrl.
    /// </summary>
    public static IReadOnlyList<string> ListenUrls { get; private set; } = [];

    public static WebApplication Build(string[] args)
    {
        var store = new SettingsStore();
        store.Load();
        var s = store.Current;
        // A blank ApiHost means loopback. A value that is not an IP literal, such as a host name,
        // also ends up as IPAddress.Loopback on the next line, because only IPAddress.TryParse is
        // consulted.
        var host = string.IsNullOrWhiteSpace(s.ApiHost) ? "127.0.0.1" : s.ApiHost.Trim();
        var address = IPAddress.TryParse(host, out var ip) ? ip : IPAddress.Loopback;
        // With StrictPortBinding the configured port is used as is, and a busy port then fails
        // when Kestrel binds. Otherwise FreePort probes upward: with ApiPort 8000 and ports 8000
        // and 8001 taken, it yields 8002.
        var port = s.StrictPortBinding ? s.ApiPort : FreePort(address, s.ApiPort);
        var shown = address.Equals(IPAddress.Any) ? "127.0.0.1" : address.ToString();
        BindUrl = $"http://{shown}:{port.ToString(CultureInfo.InvariantCulture)}";
        ListenUrls = address.Equals(IPAddress.Any)
            ? [BindUrl, .. LanAddresses().Select(a => $"http://{a}:{port.ToString(CultureInfo.InvariantCulture)}")]
            : [BindUrl];

        // The content root is the executable's folder, whatever the working directory the daemon
        // was launched from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Raises Kestrel's request body cap to 64 GiB plus 1 MiB, so Kestrel does not reject a
            // large SLB import before the reader sees it.
            k.Limits.MaxRequestBodySize = MaxRequestBody;
            k.Listen(address, port);
        });
        // Hides EF Core's information-level output such as per-command logs; warnings and errors
        // still appear.
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
        var services = builder.Services;
        services.AddSingleton(store);
        services.AddHttpContextAccessor();
        services.AddHttpClient();
        // Only when SENTINEL_SERVICES_URL parses as an absolute URI does every IHttpClientFactory
        // client get the redirect handler; otherwise outbound calls go to their real hosts.
        if (ServicesRedirectHandler.Configured() is { } servicesUrl)
            services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new ServicesRedirectHandler(servicesUrl)));

        services.AddSingleton<StationDesk>();
        services.AddSingleton<RequestGate>();
        services.AddSingleton<SystemRestoreGate>();
        services.AddSingleton<UndoBuffer>();
        services.AddSingleton<UserSendGate>();
        services.AddSingleton<SyncRunGate>();
        services.AddSingleton<SyncBreakerRegistry>();
        // StartAsync later calls Ensure on this same singleton instance.
        services.AddSingleton(_ => new LogRegistry());
        services.AddSingleton<StationLoadBalancer>();
        services.AddSingleton<PrimaryMirrorQueue>();
        services.AddSingleton<OperatorSyncSweep>();
        services.AddSingleton<ActiveLogPath>();
        // The mailer and the APNs sender are each chosen once, at build time, for the whole life
        // of the process.
        if (StationMailer.IsLiveDispatchEnabled()) services.AddSingleton<IStationMailer, StationMailer>();
        else services.AddSingleton<IStationMailer, MemoryStationMailer>();
        if (HttpApnsSender.IsLiveDispatchEnabled()) services.AddSingleton<IApnsSender, HttpApnsSender>();
        else services.AddSingleton<IApnsSender, MemoryApnsSender>();

        // The log database connection string comes from the ActiveLogPath singleton when the
        // context options are built. Every save goes through AuditSaveChangesInterceptor.
        services.AddDbContext<LogbookDbContext>((sp, o) => o
            .UseSqlite(sp.GetRequiredService<ActiveLogPath>().ConnectionString())
            .AddInterceptors(new AuditSaveChangesInterceptor()));
        // The accounts database uses its own fixed connection string, independent of which log is
        // active.
        services.AddDbContext<AccountDbContext>(o => o.UseSqlite(AccountContextFactory.ConnectionString()));

        services.AddScoped<UserSecretsService>();
        services.AddScoped<AccountService>();
        services.AddScoped<DeviceService>();
        services.AddScoped<InstallationService>();
        services.AddScoped<LogCatalogService>();
        services.AddScoped<LogSyncTarget>();
        services.AddScoped<CallbookLookup>();
        services.AddScoped<MasterDbService>();
        services.AddScoped<ClubLogLiveSync>();
        services.AddScoped<QsoIngestService>();
        services.AddScoped<AwardQueryService>();
        services.AddScoped<ContestQueryService>();
        services.AddScoped<SyncCoordinator>();
        services.AddScoped<VaultService>();
        services.AddScoped<PortableBackupService>();
        services.AddScoped<PushDispatcher>();
        services.AddScoped<EnrollmentService>();
        services.AddScoped<AccountRecoveryService>();

        // Hosted workers begin when app.StartAsync runs inside StartAsync, after the account and
        // registry preparation has finished.
        services.AddHostedService<UdpGatewayService>();
        services.AddHostedService<WsjtxGatewayService>();
        services.AddHostedService<SyncSchedulerService>();
        services.AddHostedService<PrimaryMirrorWorker>();

        var app = builder.Build();
        app.MapSentinel();
        return app;
    }

    /// <summary>Prepares the accounts database and the log registry, starts the app and advertises it.</summary>
    public static async Task StartAsync(WebApplication app, CancellationToken ct)
    {
        // This is the same SettingsStore instance that Build loaded, so Current holds the settings
        // the binding was chosen from.
        var store = app.Services.GetRequiredService<SettingsStore>();
        // AccountService is scoped, so it is resolved from a temporary scope, which is disposed
        // before the server starts.
        await using (var scope = app.Services.CreateAsyncScope())
        {
            var accounts = scope.ServiceProvider.GetRequiredService<AccountService>();
            await accounts.EnsureCreatedAsync(ct);
            // The schema migrator works on the database file path rather than through the context,
            // after EnsureCreatedAsync has made sure the database exists.
            await AccountSchemaMigrator.MigrateIfNeededAsync(RuntimePaths.AccountsDatabase, ct);
            await accounts.MigrateLegacyInstallationAsync(ct);
            app.Services.GetRequiredService<LogRegistry>().Ensure(store.Current.DatabaseUrl);
            // In station mode the local station account is ensured here, before any request can
            // arrive.
            if (StationMode.Enabled) await accounts.EnsureLocalStationAsync("", ct);
        }
        await app.StartAsync(ct);
        RuntimePaths.EnsureRuntime();
        // The URL and pid files are written only after the server has started. If app.StartAsync
        // throws, nothing new is advertised.
        File.WriteAllText(HostControl.UrlFile, BindUrl);
        File.WriteAllText(HostControl.PidFile, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        ActivityLog.Write("host", "listening " + BindUrl);
    }

    /// <summary>Removes the URL and PID files, so the console no longer finds this daemon.</summary>
    public static void ClearAdvertise()
    {
        // An IOException on one file is swallowed, so the other file is still attempted. Deleting
        // a file that does not exist is not an error for File.Delete.
        foreach (var file in new[] { HostControl.UrlFile, HostControl.PidFile })
        {
            try { File.Delete(file); }
            catch (IOException) { }
        }
    }

    /// <summary>The first port from start on that nothing listens on.</summary>
    private static int FreePort(IPAddress address, int start)
    {
        // Probes ports start through start+29 by briefly starting a TcpListener on the same
        // address Kestrel will use. For example, start 8000 with only 8000 busy returns 8001.
        for (var p = start; p < start + PortWalk; p++)
        {
            try
            {
                var probe = new TcpListener(address, p);
                probe.Start();
                probe.Stop();
                return p;
            }
            catch (SocketException) { }
        }
        // When all 30 ports are taken, the start port is returned and Kestrel's own bind decides
        // the outcome.
        return start;
    }

    /// <summary>This machine's IPv4 addresses on interfaces that are up, loopback aside.</summary>
    private static IEnumerable<string> LanAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString());
}
