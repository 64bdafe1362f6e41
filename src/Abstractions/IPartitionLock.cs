namespace Elladex.Queue.Abstractions;

/// <summary>
/// Лок партиции.
///<para>
///<see cref="TryAcquireAsync"/> — попытка взять лок <c>partitionKey</c>: <c>null</c>, если
/// лок уже занят, иначе <see cref="IAsyncDisposable"/> —
/// совместимо с <c>await using</c>.
/// </para>
/// </summary>
public interface IPartitionLock
{
    /// <summary>
    /// Check the result for null, because a null result means the lock is not held.
    /// </summary>
    Task<IAsyncDisposable?> TryAcquireAsync(string partitionKey, CancellationToken ct = default);
}
