/*
 * Moves queue items inside the process through one unbounded channel per job type. Each channel is
 * created on the first read or write for its type, so writers never wait for capacity and a reader
 * waits until an item of its type arrives.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
/// Транспорт очереди в памяти процесса: по неограниченному каналу на каждый тип задачи.
/// </summary>
internal sealed class ChannelQueueStore : IQueueStore
{
    /// <summary>
    /// The ordinal comparer makes "Greeting" and "greeting" separate channels.
    /// </summary>
    private readonly ConcurrentDictionary<string, Channel<QueueItem>> _channels = new(StringComparer.Ordinal);

    public ValueTask<QueueItem> ReadAsync(string jobType, CancellationToken ct = default)
        => GetChannel(jobType).Reader.ReadAsync(ct);

    public ValueTask WriteAsync(QueueItem item, CancellationToken ct = default)
        => GetChannel(item.JobType).Writer.WriteAsync(item, ct);

    /// <summary>
    /// Every item goes to the channel named by jobType, not by item.JobType, so callers must pass
    /// items of that one type.
    /// </summary>
    public async ValueTask WriteAsync(IEnumerable<QueueItem> items, string jobType, CancellationToken ct = default)
    {
        var channel = GetChannel(jobType);
        foreach (var item in items)
        {
            await channel.Writer.WriteAsync(item, ct);
        }
    }

    private Channel<QueueItem> GetChannel(string jobType)
        => _channels.GetOrAdd(jobType, _ => Channel.CreateUnbounded<QueueItem>());
}
