/*
 * Creates queue jobs in three ways: a single job that is skipped when its JobKey already exists, a
 * batch that drops keys that exist in the store or repeat within the batch, and an idempotent call
 * that reuses the active job of the same partition. For each new job the record is stored first,
 * then its status record, and only then is an item written to the transport. A reader of that item
 * therefore finds both records already present.
 */
using System.Text.Json;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
/// Постановка в очередь: запись задачи (queue_job), запись её статуса и сообщение в транспорт.
/// </summary>
internal sealed class QueuePublisher(
    IQueueJobStore jobStore,
    IJobStatusStore statusStore,
    IQueueStore queueStore
) : IQueuePublisher
{
    private readonly IQueueJobStore _jobStore = jobStore;
    private readonly IJobStatusStore _statusStore = statusStore;
    private readonly IQueueStore _queueStore = queueStore;

    public async Task<Guid?> EnqueueAsync<TJobData>(string jobType, TJobData jobData, CancellationToken ct = default)
        where TJobData : class, IJobData
    {
        // A null result means a job with this key exists; data without a JobKey always creates a
        // job.
        if (jobData.JobKey is not null && await _jobStore.ExistsByJobKeyAsync(jobData.JobKey, ct))
        {
            return null;
        }

        return await AddAsync(jobType, jobData, ct);
    }

    public async Task<IReadOnlyCollection<NewQueueJob>> EnqueueRangeAsync<TJobData>(string jobType,
        IReadOnlyCollection<TJobData> jobsData, CancellationToken ct = default)
        where TJobData : class, IJobData
    {
        // Only non-null keys are checked against the store. For example, keys [a, a, null] with a
        // new key a yield two jobs: the first a and the keyless one.
        var newKeys = (await _jobStore.FilterNotExistingJobKeysAsync(
                jobsData.Select(data => data.JobKey).OfType<string>().ToList(), ct))
            .ToHashSet(StringComparer.Ordinal);

        // Ключ, повторённый внутри батча, берётся один раз: Remove вернёт true только для первого.
        var created = jobsData
            .Where(data => data.JobKey is null || newKeys.Remove(data.JobKey))
            .Select(data => (Job: BuildJob(jobType, data), Data: data))
            .ToList();
        // An empty result, for example when every key already exists, touches neither the store
        // nor the transport.
        if (created.Count == 0)
        {
            return [];
        }

        // The whole batch is stored in one call, the status records are created one by one, and
        // then one transport write carries all the items.
        await _jobStore.AddRangeAsync(created.Select(c => c.Job).ToList(), ct);
        foreach (var (job, data) in created)
        {
            await CreateStatusAsync(job, data, ct);
        }

        await _queueStore.WriteAsync(created.Select(c => new QueueItem(c.Job.Id, jobType, c.Job.PartitionKey)), jobType, ct);
        return created.Select(c => c.Job).ToList();
    }

    public async Task<Guid> EnqueueIdempotentAsync<TJobData>(string jobType, TJobData jobData, CancellationToken ct = default)
        where TJobData : class, IJobData
    {
        // An active job is looked up only by job type and partition; JobKey is not checked here,
        // and data without a PartitionKey always creates a new job.
        if (jobData.PartitionKey is not null
            && await _statusStore.GetActiveByPartitionKeyAsync(jobType, jobData.PartitionKey, ct) is { } active)
        {
            return active.Id;
        }

        return await AddAsync(jobType, jobData, ct);
    }

    private async Task<Guid> AddAsync(string jobType, IJobData jobData, CancellationToken ct)
    {
        // The order is job record, then status record, then transport item, so the item is never
        // published before both records exist.
        var job = BuildJob(jobType, jobData);
        await _jobStore.AddAsync(job, ct);
        await CreateStatusAsync(job, jobData, ct);
        await _queueStore.WriteAsync(new QueueItem(job.Id, jobType, job.PartitionKey), ct);
        return job.Id;
    }

    /// <summary>
    /// Данные сериализуются по их фактическому типу: источники повторяющихся задач передают <see cref="IJobData" />.
    /// Без JobKey ключом задачи становится её Id.
    /// </summary>
    private static NewQueueJob BuildJob(string jobType, IJobData jobData)
    {
        var id = Guid.NewGuid();
        return new NewQueueJob(id, jobType, JsonSerializer.Serialize(jobData, jobData.GetType()),
            jobData.JobKey ?? id.ToString(), jobData.PartitionKey);
    }

    private Task CreateStatusAsync(NewQueueJob job, IJobData jobData, CancellationToken ct)
    {
        // Company and owner stay null when the data does not implement IJobOwnership.
        var owner = jobData as IJobOwnership;
        return _statusStore.CreateAsync(job.Id, job.JobType, job.PartitionKey, owner?.CompanyId, owner?.OwnerUserId, ct);
    }
}
