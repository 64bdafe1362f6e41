using Elladex.Queue.Abstractions;

namespace Elladex.Queue;

/// <summary>
/// Постановка в очередь: создаёт job (queue_job) и пишет её в очередь.
/// </summary>
public interface IQueuePublisher
{
    /// <summary>
    /// Создать job и сразу поставить в очередь. Возвращает <c>null</c>, если job с таким же
    /// <c>JobKey</c> уже существует (защита от дублей); иначе — Id созданной job.
    /// </summary>
    Task<Guid?> EnqueueAsync<TJobData>(string jobType, TJobData jobData, CancellationToken ct = default)
        where TJobData : class, IJobData;

    /// <summary>
    /// Создать батч job-ов и поставить их в очередь одной batch-операцией. Возвращает созданные job-ы
    /// для учета на стороне вызывающего.
    /// </summary>
    Task<IReadOnlyCollection<NewQueueJob>> EnqueueRangeAsync<TJobData>(string jobType, IReadOnlyCollection<TJobData> jobsData,
        CancellationToken ct = default)
        where TJobData : class, IJobData;

    /// <summary>
    /// Идемпотентная постановка в очередь: всегда возвращает Id job-ы.
    /// </summary>
    Task<Guid> EnqueueIdempotentAsync<TJobData>(string jobType, TJobData jobData, CancellationToken ct = default)
        where TJobData : class, IJobData;
}
