namespace Elladex.Queue.Abstractions;

/// <summary>Идентификатор джобы, её тип, ключ партиции и признак повторной попытки.</summary>
public readonly record struct QueueItem(
    Guid JobId,
    string JobType,
    string? PartitionKey = null,
    bool IsRetry = false);
