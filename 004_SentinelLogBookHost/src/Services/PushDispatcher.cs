/*
 * Sends one notice to every admin device by loading the installation profile, listing the admin
 * devices, and awaiting the push sender for each device in turn.
 */
using Microsoft.Extensions.Logging;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

public sealed class PushDispatcher
{
    private readonly DeviceService devices;
    private readonly InstallationService installation;
    private readonly IApnsSender sender;
    private readonly ILogger<PushDispatcher> log;

    public PushDispatcher(DeviceService devices, InstallationService installation, IApnsSender sender, ILogger<PushDispatcher> log)
    {
        this.devices = devices;
        this.installation = installation;
        this.sender = sender;
        this.log = log;
    }

    public async Task NotifyAdminsAsync(PushNotice notice, CancellationToken ct)
    {
        // Any exception, including cancellation or a failure on one device, stops the remaining
        // sends and is logged, never rethrown.
        try
        {
            // A missing profile becomes an empty one, so the sender never receives null.
            var profile = await installation.GetProfileAsync(ct) ?? new InstallationProfile();
            var targets = await devices.ListAdminDevicesAsync(ct);
            foreach (var target in targets)
                await sender.SendAsync(target, notice, profile, ct);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "push dispatch failed");
        }
    }
}
