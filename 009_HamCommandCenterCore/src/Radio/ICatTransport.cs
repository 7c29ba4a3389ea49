/*
 * Sends one batch of CAT requests and asynchronously returns reply array, cancellably.
 */
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core.Radio
{
    public interface ICatTransport
    {
        Task<CatReply[]> ExchangeAsync(CatRequest[] batch, CancellationToken ct);
    }
}
