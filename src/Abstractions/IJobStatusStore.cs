namespace Elladex.Queue.Abstractions;

/// <summary>
/// Таблица состояния фоновых задач (<c>queue_job_status</c>).
/// </summary>
public interface IJobStatusStore
{
    /// <summary>Создать QUEUED-запись.</summary>
    Task CreateAsync(Guid jobId, string jobType, string? partitionKey, Guid? companyId, Guid? ownerUserId, CancellationToken ct = default);

    /// <summary>→ RUNNING.</summary>
    Task SetRunningAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>STAGE, PROGRESS (<c>null</c> — не трогать).</summary>
    Task SetStageAsync(Guid jobId, string stage, int? progress, CancellationToken ct = default);

    /// <summary><c>RESULT_REF</c></summary>
    Task SetResultRefAsync(Guid jobId, string resultRef, CancellationToken ct = default);

    /// <summary>→ SUCCEEDED</summary>
    Task SetSucceededAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>→ FAILED + <c>ERROR</c></summary>
    Task SetFailedAsync(Guid jobId, string error, CancellationToken ct = default);

    /// <summary>→ CANCELLED. <c>true</c> — статус фактически изменён.</summary>
    Task<bool> SetCancelledAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>Текущий снапшот или <c>null</c>, если записи нет.</summary>
    Task<JobStatusSnapshot?> GetAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Активная фоновая задача по типу и ключу партиции. <c>null</c> — нет
    /// активной задачи.
    /// </summary>
    Task<JobStatusSnapshot?> GetActiveByPartitionKeyAsync(string jobType, string partitionKey,
        CancellationToken ct = default);

    /// <summary>
    /// Удалить записи старше <paramref name="retention"/>.</summary>
    Task CleanOutdatedAsync(TimeSpan retention, CancellationToken ct = default);
}
