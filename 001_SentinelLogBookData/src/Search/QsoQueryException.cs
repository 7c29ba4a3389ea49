/*
 * Sealed exception type in the search namespace that carries only a message, with no inner
 * exception or extra data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using SentinelLogBook.Core.Awards;
using SentinelLogBook.Data;
using SentinelLogBook.Core.Radio;

namespace SentinelLogBook.Data.Search;

public sealed class QsoQueryException : Exception
{
    public QsoQueryException(string message) : base(message) { }
}
