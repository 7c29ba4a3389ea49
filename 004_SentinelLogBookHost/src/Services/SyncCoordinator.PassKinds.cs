/*
 * Declares the two enums of the partial SyncCoordinator: public SyncPass picks which half of a
 * round trip runs, private PullKind has two dump kinds.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SentinelLogBook.Core.Sync;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

public sealed partial class SyncCoordinator
{
    /// <summary>Which half of a round trip to run.</summary>
    public enum SyncPass { All, Pull, Push }

    private enum PullKind { QsoDump, QslDump }
}
