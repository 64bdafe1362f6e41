namespace Elladex.Queue.Abstractions;

/// <summary>
/// Транзакция вспомогательного соединения с БД очереди
/// (см. <see cref="IQueueJobStore.BeginProcessingTransactionAsync"/>). <see cref="CommitAsync"/> — зафиксировать; <c>DisposeAsync</c> без <c>CommitAsync</c> — откатить.
/// </summary>
public interface IQueueJobTransaction : IAsyncDisposable
{
    /// <summary>
    /// Call this before disposing, or DisposeAsync rolls the work back.
    /// </summary>
    Task CommitAsync(CancellationToken ct = default);
}
