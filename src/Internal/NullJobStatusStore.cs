/*
 * Implements the status store with no storage: every write completes at once and every read finds
 * nothing.
 */
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
/// No-op хранилище статуса, используемое по умолчанию (до подключения
/// <c>AddElladexQueuePostgresJobStatus</c>). Позволяет <c>BaseJob.ReportStageAsync</c>
/// и <c>IJobStatusReporter</c> работать без обязательной настройки пакета статусов.
/// </summary>
internal sealed class NullJobStatusStore : IJobStatusStore
{
    public Task CreateAsync(Guid jobId, string jobType, string? partitionKey,
        Guid? companyId, Guid? ownerUserId, CancellationToken ct = default)
        => Task.CompletedTask;
    public Task SetRunningAsync(Guid jobId, CancellationToken ct = default) => Task.CompletedTask;
    public Task SetStageAsync(Guid jobId, string stage, int? progress, CancellationToken ct = default)
        => Task.CompletedTask;
    public Task SetResultRefAsync(Guid jobId, string resultRef, CancellationToken ct = default)
        => Task.CompletedTask;
    public Task SetSucceededAsync(Guid jobId, CancellationToken ct = default) => Task.CompletedTask;
    public Task SetFailedAsync(Guid jobId, string error, CancellationToken ct = default)
        => Task.CompletedTask;
    /// <summary>
    /// Returning false means nothing is cancelled: JobAdminService.CancelAsync rejects this store
    /// outright, and JobCancellationService returns false without touching the queue job.
    /// </summary>
    public Task<bool> SetCancelledAsync(Guid jobId, CancellationToken ct = default)
        => Task.FromResult(false);
    /// <summary>
    /// A null snapshot makes tenant status queries return null and cancellation requests return
    /// false. It also keeps a cancellation watcher from ever signalling.
    /// </summary>
    public Task<JobStatusSnapshot?> GetAsync(Guid jobId, CancellationToken ct = default)
        => Task.FromResult<JobStatusSnapshot?>(null);
    /// <summary>
    /// No active job is ever found for a partition key, so nothing is reported as already running
    /// for that key.
    /// </summary>
    public Task<JobStatusSnapshot?> GetActiveByPartitionKeyAsync(string jobType, string partitionKey,
        CancellationToken ct = default)
        => Task.FromResult<JobStatusSnapshot?>(null);
    public Task CleanOutdatedAsync(TimeSpan retention, CancellationToken ct = default)
        => Task.CompletedTask;
}
