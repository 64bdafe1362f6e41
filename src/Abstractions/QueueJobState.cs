namespace Elladex.Queue.Abstractions;

/// <summary>
/// Состояние джобы в таблице queue.queue_job — снимок, достаточный процессору для обработки.
/// </summary>
/// <param name="ExecuteCounter">Счетчик выполнения (попытка №).</param>
public readonly record struct QueueJobState(
    Guid Id,
    string JobType,
    string? JobDataJson,
    QueueJobProcessingStatus ProcessingStatus,
    int ExecuteCounter);
