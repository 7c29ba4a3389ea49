using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

/// <summary>
/// Category, title and body of one push message.
/// </summary>
public sealed record PushNotice(string Category, string Title, string Body);

/// <summary>Delivers one push notice to one device: HttpApnsSender over APNs, MemoryApnsSender in the process.</summary>
public interface IApnsSender
{
    Task SendAsync(AccountDevice device, PushNotice notice, InstallationProfile profile, CancellationToken ct);
}

/// <summary>Recording fake for tests — no APNs traffic, just what would have been sent.</summary>
public sealed class MemoryApnsSender : IApnsSender
{
    /// <summary>
    /// Records each token with the notice that would have been sent to it.
    /// </summary>
    private readonly List<(string Token, PushNotice Notice)> _sent = new();
    private readonly object _gate = new();

    public IReadOnlyList<(string Token, PushNotice Notice)> Sent
    {
        // A copy taken under the lock, so readers never see the list change while a send is adding
        // to it.
        get { lock (_gate) return _sent.ToArray(); }
    }

    public Task SendAsync(Data.Entities.AccountDevice device, PushNotice notice, Data.Entities.InstallationProfile profile, CancellationToken ct)
    {
        // The profile is ignored; only the device token and the notice are kept.
        lock (_gate) _sent.Add((device.Token, notice));
        return Task.CompletedTask;
    }
}
