namespace SentinelLogBook.Host.Mail;

/// <summary>Sends the station's mail: StationMailer for real, MemoryStationMailer where mail stays in the process.</summary>
public interface IStationMailer
{
    Task SendAsync(StationMailMessage message, CancellationToken ct);
}
