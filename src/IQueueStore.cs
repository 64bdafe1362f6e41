using Elladex.Queue.Abstractions;

namespace Elladex.Queue;

/// <summary>Низкоуровневый транспорт очереди.</summary>
public interface IQueueStore
{
    /// <summary>
    /// Прочитать одну job указанного типа из очереди. Ждёт, пока в очереди не появится сообщение.
    /// Отменяется токеном.
    /// </summary>
    ValueTask<QueueItem> ReadAsync(string jobType, CancellationToken ct = default);

    /// <summary>Записать одну job в очередь.</summary>
    ValueTask WriteAsync(QueueItem item, CancellationToken ct = default);

    /// <summary>
    /// Записать набор job-ов указанного типа одной операцией.
    /// </summary>
    ValueTask WriteAsync(IEnumerable<QueueItem> items, string jobType, CancellationToken ct = default);
}
