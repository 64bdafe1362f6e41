using Elladex.Queue.Abstractions;

namespace Elladex.Queue;

/// <summary>
/// Контракт воркера: выполняет Job-и из очереди.
/// Воркер только исполняет задачу и передает статус исполнения в сервис очереди.
/// </summary>
public interface IQueueProcessor
{
    /// <summary>Обработать конкретную job.</summary>
    Task ProcessQueueItemAsync(QueueItem item, CancellationToken ct = default);
}
