/*
 * Two ICatTransport implementations turn a batch of CatRequest into a CatReply array of the same
 * length and order, each reply carrying the command text it answers. ScuCatTransport hands every
 * command to the door in a single call and pads any missing replies, while HamlibCatTransport
 * awaits a per-command callback in turn.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core.Radio;

public readonly record struct CatRequest(string Hamlib);

public readonly record struct CatReply(string Hamlib, IReadOnlyList<string> Lines);

/// <summary>Sends a whole batch through the SCU door in one exchange; a missing reply reads as <c>RPRT -9</c>.</summary>
public sealed class ScuCatTransport : ICatTransport
{
    private readonly IScuDoor _door;

    public ScuCatTransport(IScuDoor door) => _door = door;

    public async Task<CatReply[]> ExchangeAsync(CatRequest[] batch, CancellationToken ct)
    {
        var commands = new string[batch.Length];
        for (var i = 0; i < batch.Length; i++) commands[i] = batch[i].Hamlib;
        var replies = await _door.CommandBatchAsync(commands, ct).ConfigureAwait(false);
        var result = new CatReply[batch.Length];
        for (var i = 0; i < batch.Length; i++)
        {
            // Entries past the end of the door's reply list get a one-line RPRT reply; e.g. a
            // batch of 3 with 2 replies gives the third command that line. Replies beyond the
            // batch length are ignored.
            var lines = i < replies.Count ? replies[i] : new List<string> { "RPRT -9" };
            result[i] = new CatReply(batch[i].Hamlib, lines);
        }
        return result;
    }
}

/// <summary>Sends each command of a batch one at a time through a single-command callback.</summary>
public sealed class HamlibCatTransport : ICatTransport
{
    private readonly Func<string, CancellationToken, Task<List<string>>> _one;

    public HamlibCatTransport(Func<string, CancellationToken, Task<List<string>>> one) => _one = one;

    public async Task<CatReply[]> ExchangeAsync(CatRequest[] batch, CancellationToken ct)
    {
        var replies = new CatReply[batch.Length];
        for (var i = 0; i < batch.Length; i++)
        {
            // Each command is awaited before the next is sent, so commands never overlap; if the
            // callback throws, the batch stops and earlier replies are discarded.
            var lines = await _one(batch[i].Hamlib, ct).ConfigureAwait(false);
            replies[i] = new CatReply(batch[i].Hamlib, lines);
        }
        return replies;
    }
}
