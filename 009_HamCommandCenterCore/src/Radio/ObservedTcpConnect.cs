/*
 * Connects a TcpClient synchronously within a time limit and returns whether it connected. Any
 * exception, including cancellation at the timeout, yields false.
 */
using System.Net;
using System.Net.Sockets;

namespace HamCommandCenter.Core.Radio;

/// <summary>
/// TCP connect helpers that do not leave <c>Task&lt;T&gt;</c> objects unobserved when the caller times out.
/// </summary>
public static class ObservedTcpConnect
{
    public static bool Try(TcpClient client, string host, int port, int timeoutMs)
    {
        // Zero or negative timeouts become 1 ms, which makes the attempt fail almost at once
        // instead of throwing on an invalid delay.
        using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
        try
        {
            // This overload returns a ValueTask, which is turned into a Task before blocking on
            // it.
            client.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    public static bool Try(TcpClient client, IPAddress address, int port, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
        try
        {
            client.ConnectAsync(address, port, cts.Token).GetAwaiter().GetResult();
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }
}
