/*
 * Keeps sent mail in memory instead of delivering it, and can make the next send fail with a
 * chosen message.
 */
namespace SentinelLogBook.Host.Mail;

public sealed class MemoryStationMailer : IStationMailer
{
    private readonly List<StationMailMessage> _sent = new();
    private readonly object _gate = new();

    public IReadOnlyList<StationMailMessage> Sent
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while other
                // sends continue.
                return [.. _sent];
            }
        }
    }

    public string? FailNext { get; set; }

    public Task SendAsync(StationMailMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The recipient check runs before FailNext is read, so a blank recipient throws without
        // using up a pending failure.
        if (string.IsNullOrWhiteSpace(message.To))
            throw new InvalidOperationException("mail recipient required");
        var fail = FailNext;
        if (fail is not null)
        {
            // The failure applies once: it is cleared before throwing, and the failed message is
            // not recorded.
            FailNext = null;
            throw new InvalidOperationException(fail);
        }

        lock (_gate)
            _sent.Add(message);
        return Task.CompletedTask;
    }

    public void Clear()
    {
        lock (_gate)
            _sent.Clear();
    }
}
