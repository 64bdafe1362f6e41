// In-memory stand-in for the queue's database provider (tables queue.queue_job and queue_job_status); not the real provider.
using Elladex.Queue.Abstractions;
using Microsoft.Extensions.Options;

namespace Elladex.Queue.InMemory;

/// <summary>Хранилища очереди, статусов и монитора над одним набором записей в памяти.</summary>
public sealed class InMemoryQueueProvider(IOptions<QueueOptions> options, TimeProvider timeProvider)
    : IQueueJobStore, IJobStatusStore, IJobAdminStore
{
    private static readonly QueueJobProcessingStatus[] FinalStatuses =
    [
        QueueJobProcessingStatus.Processed, QueueJobProcessingStatus.PartiallyProcessed, QueueJobProcessingStatus.SystemError,
        QueueJobProcessingStatus.BusinessError, QueueJobProcessingStatus.AttemptLimitExceeded,
        QueueJobProcessingStatus.Skipped, QueueJobProcessingStatus.Interrupted,
    ];

    private sealed class JobRecord
    {
        public required NewQueueJob Job { get; init; }
        public QueueJobProcessingStatus Status { get; set; } = QueueJobProcessingStatus.Enqueue;
        public int ExecuteCounter { get; set; }
        public string? Error { get; set; }
        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset? ModifiedAt { get; set; }
        public DateTimeOffset? ProcessedAt { get; set; }
    }

    private sealed class StatusRecord
    {
        public required string JobType { get; init; }
        public string? PartitionKey { get; init; }
        public Guid? CompanyId { get; init; }
        public Guid? OwnerUserId { get; init; }
        public JobStatus Status { get; set; }
        public string? Stage { get; set; }
        public int? Progress { get; set; }
        public string? ResultRef { get; set; }
        public string? Error { get; set; }
        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset UpdatedAt { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<Guid, JobRecord> _jobs = new();
    private readonly Dictionary<Guid, StatusRecord> _statuses = new();

    /// <summary>Сколько задача может пробыть в Processing, прежде чем считаться зависшей.</summary>
    public TimeSpan StuckTimeout { get; set; } = TimeSpan.FromMinutes(30);

    private DateTimeOffset Now => timeProvider.GetUtcNow();

    private Task Locked(Action action)
    {
        lock (_gate) action();
        return Task.CompletedTask;
    }

    private Task<T> Locked<T>(Func<T> func)
    {
        lock (_gate) return Task.FromResult(func());
    }

    // ── IQueueJobStore ───────────────────────────────────────────────────────

    public Task<bool> ExistsByJobKeyAsync(string jobKey, CancellationToken ct = default)
        => Locked(() => _jobs.Values.Any(j => j.Job.JobKey == jobKey));

    public Task<IReadOnlyList<string>> FilterNotExistingJobKeysAsync(IReadOnlyCollection<string> jobKeys, CancellationToken ct = default)
        => Locked<IReadOnlyList<string>>(() =>
        {
            var existing = _jobs.Values.Select(j => j.Job.JobKey).ToHashSet(StringComparer.Ordinal);
            return jobKeys.Where(k => !existing.Contains(k)).Distinct(StringComparer.Ordinal).ToList();
        });

    public Task AddAsync(NewQueueJob job, CancellationToken ct = default) => AddRangeAsync([job], ct);

    public Task AddRangeAsync(IReadOnlyCollection<NewQueueJob> jobs, CancellationToken ct = default)
        => Locked(() =>
        {
            foreach (var job in jobs)
                _jobs.Add(job.Id, new JobRecord { Job = job, CreatedAt = Now });
        });

    public Task<QueueJobState> GetAsync(Guid jobId, CancellationToken ct = default)
        => Locked(() =>
        {
            var job = _jobs[jobId];
            return new QueueJobState(jobId, job.Job.JobType, job.Job.JobDataJson, job.Status, job.ExecuteCounter);
        });

    public Task<IReadOnlyList<QueueItem>> ClaimJobsToProcessAsync(int batchSize, CancellationToken ct = default)
        => Locked<IReadOnlyList<QueueItem>>(() =>
        {
            var claimed = _jobs.Values
                .Where(j => options.Value.JobTypes.ContainsKey(j.Job.JobType)
                            && j.Status is QueueJobProcessingStatus.Created or QueueJobProcessingStatus.SystemError)
                .OrderBy(j => j.CreatedAt)
                .Take(batchSize)
                .ToList();
            foreach (var job in claimed)
                SetStatus(job, QueueJobProcessingStatus.Enqueue);
            return claimed.Select(j => new QueueItem(j.Job.Id, j.Job.JobType, j.Job.PartitionKey, j.ExecuteCounter > 0)).ToList();
        });

    public Task<IQueueJobTransaction> BeginProcessingTransactionAsync(CancellationToken ct = default)
        => throw new NotSupportedException("Транзакции не поддерживаются хранилищем в памяти.");

    public Task SetProcessingStatusAsync(Guid jobId) => SetStatusAsync(jobId, QueueJobProcessingStatus.Processing);
    public Task SetProcessedStatusAsync(Guid jobId) => SetStatusAsync(jobId, QueueJobProcessingStatus.Processed);
    public Task SetAttemptLimitExceededStatusAsync(Guid jobId) => SetStatusAsync(jobId, QueueJobProcessingStatus.AttemptLimitExceeded);
    public Task SetBusinessErrorStatusAsync(Guid jobId, string error) => SetStatusAsync(jobId, QueueJobProcessingStatus.BusinessError, error);
    public Task SetSystemErrorStatusAsync(Guid jobId, string error) => SetStatusAsync(jobId, QueueJobProcessingStatus.SystemError, error);
    public Task SetPartiallyProcessedStatusAsync(Guid jobId) => SetStatusAsync(jobId, QueueJobProcessingStatus.PartiallyProcessed);
    public Task SetSkippedStatusAsync(Guid jobId) => SetStatusAsync(jobId, QueueJobProcessingStatus.Skipped);
    public Task SetInterruptedStatusAsync(Guid jobId) => SetStatusAsync(jobId, QueueJobProcessingStatus.Interrupted);

    public Task IncExecuteCounterAsync(Guid jobId)
        => Locked(() =>
        {
            if (_jobs.TryGetValue(jobId, out var job)) job.ExecuteCounter++;
        });

    private Task SetStatusAsync(Guid jobId, QueueJobProcessingStatus status, string? error = null)
        => Locked(() =>
        {
            if (!_jobs.TryGetValue(jobId, out var job)) return;
            SetStatus(job, status);
            if (error is not null) job.Error = error;
        });

    private void SetStatus(JobRecord job, QueueJobProcessingStatus status)
    {
        job.Status = status;
        job.ModifiedAt = Now;
        if (FinalStatuses.Contains(status)) job.ProcessedAt = job.ModifiedAt;
    }

    public Task ResetStuckJobsAsync(CancellationToken ct = default)
        => Locked(() =>
        {
            foreach (var job in _jobs.Values.Where(j => j.Status == QueueJobProcessingStatus.Processing && j.ModifiedAt < Now - StuckTimeout))
                SetStatus(job, QueueJobProcessingStatus.Created);
        });

    public Task CleanOutdatedAsync(QueueRetentionPolicy policy, CancellationToken ct = default)
        => Locked(() =>
        {
            foreach (var job in _jobs.Values.ToList())
            {
                TimeSpan? ttl = job.Status switch
                {
                    QueueJobProcessingStatus.Processed => policy.ProcessedTtl,
                    QueueJobProcessingStatus.SystemError => policy.SystemErrorTtl,
                    QueueJobProcessingStatus.BusinessError => policy.BusinessErrorTtl,
                    _ => null,
                };
                if (ttl is not null && job.ModifiedAt < Now - ttl) _jobs.Remove(job.Job.Id);
            }
        });

    // ── IJobStatusStore ──────────────────────────────────────────────────────

    public Task CreateAsync(Guid jobId, string jobType, string? partitionKey, Guid? companyId, Guid? ownerUserId, CancellationToken ct = default)
        => Locked(() => _statuses[jobId] = new StatusRecord
        {
            JobType = jobType, PartitionKey = partitionKey, CompanyId = companyId, OwnerUserId = ownerUserId,
            Status = JobStatus.Queued, CreatedAt = Now, UpdatedAt = Now,
        });

    private Task UpdateStatusAsync(Guid jobId, Action<StatusRecord> update)
        => Locked(() =>
        {
            if (!_statuses.TryGetValue(jobId, out var status)) return;
            update(status);
            status.UpdatedAt = Now;
        });

    public Task SetRunningAsync(Guid jobId, CancellationToken ct = default)
        => UpdateStatusAsync(jobId, s => s.Status = JobStatus.Running);

    public Task SetStageAsync(Guid jobId, string stage, int? progress, CancellationToken ct = default)
        => UpdateStatusAsync(jobId, s =>
        {
            s.Stage = stage;
            s.Progress = progress ?? s.Progress;
        });

    public Task SetResultRefAsync(Guid jobId, string resultRef, CancellationToken ct = default)
        => UpdateStatusAsync(jobId, s => s.ResultRef = resultRef);

    public Task SetSucceededAsync(Guid jobId, CancellationToken ct = default)
        => UpdateStatusAsync(jobId, s => s.Status = JobStatus.Succeeded);

    public Task SetFailedAsync(Guid jobId, string error, CancellationToken ct = default)
        => UpdateStatusAsync(jobId, s =>
        {
            s.Status = JobStatus.Failed;
            s.Error = error;
        });

    public Task<bool> SetCancelledAsync(Guid jobId, CancellationToken ct = default)
        => Locked(() =>
        {
            if (!_statuses.TryGetValue(jobId, out var status) || status.Status is not (JobStatus.Queued or JobStatus.Running))
                return false;
            status.Status = JobStatus.Cancelled;
            status.UpdatedAt = Now;
            return true;
        });

    Task<JobStatusSnapshot?> IJobStatusStore.GetAsync(Guid jobId, CancellationToken ct)
        => Locked(() => _statuses.TryGetValue(jobId, out var status) ? Snapshot(jobId, status) : (JobStatusSnapshot?)null);

    public Task<JobStatusSnapshot?> GetActiveByPartitionKeyAsync(string jobType, string partitionKey, CancellationToken ct = default)
        => Locked(() => _statuses
            .Where(p => p.Value.JobType == jobType && p.Value.PartitionKey == partitionKey
                        && p.Value.Status is JobStatus.Queued or JobStatus.Running)
            .Select(p => (JobStatusSnapshot?)Snapshot(p.Key, p.Value))
            .FirstOrDefault());

    public Task CleanOutdatedAsync(TimeSpan retention, CancellationToken ct = default)
        => Locked(() =>
        {
            foreach (var (id, _) in _statuses.Where(p => p.Value.UpdatedAt < Now - retention).ToList())
                _statuses.Remove(id);
        });

    private static JobStatusSnapshot Snapshot(Guid id, StatusRecord s)
        => new(id, s.JobType, s.Status, s.Stage, s.Progress, s.ResultRef, s.Error, s.CompanyId, s.OwnerUserId, s.CreatedAt, s.UpdatedAt);

    // ── IJobAdminStore ───────────────────────────────────────────────────────

    public Task<JobAdminPage> ListAsync(JobAdminQuery query, CancellationToken ct = default)
        => Locked(() =>
        {
            var items = _jobs.Values
                .Where(j => query.JobTypes is null || query.JobTypes.Contains(j.Job.JobType))
                .Where(j => query.ProcessingStatuses is null || query.ProcessingStatuses.Contains(j.Status))
                .Where(j => query.CompanyId is null || _statuses.GetValueOrDefault(j.Job.Id)?.CompanyId == query.CompanyId)
                .Where(j => (query.CreatedFrom is null || j.CreatedAt >= query.CreatedFrom) && (query.CreatedTo is null || j.CreatedAt <= query.CreatedTo))
                .OrderByDescending(j => j.CreatedAt)
                .ToList();
            return new JobAdminPage(items.Count, items.Skip((query.Page - 1) * query.PageSize).Take(query.PageSize).Select(Item).ToList());
        });

    Task<JobAdminDetails?> IJobAdminStore.GetAsync(Guid jobId, CancellationToken ct)
        => Locked(() =>
        {
            if (!_jobs.TryGetValue(jobId, out var job)) return null;
            var status = _statuses.GetValueOrDefault(jobId);
            return new JobAdminDetails(Item(job), job.Job.JobKey, job.Job.JobDataJson, status?.ResultRef, status?.UpdatedAt);
        });

    private JobAdminItem Item(JobRecord job)
    {
        var status = _statuses.GetValueOrDefault(job.Job.Id);
        return new JobAdminItem(job.Job.Id, job.Job.JobType, job.Status, status?.Status, status?.Stage, status?.Progress,
            status?.CompanyId, job.Job.PartitionKey, job.ExecuteCounter, job.Error ?? status?.Error,
            job.CreatedAt, job.ModifiedAt, job.ProcessedAt);
    }

    public Task<IReadOnlyList<JobTypeSummary>> GetSummaryAsync(DateTimeOffset since, CancellationToken ct = default)
        => Locked<IReadOnlyList<JobTypeSummary>>(() => _jobs.Values
            .Where(j => j.CreatedAt >= since)
            .GroupBy(j => j.Job.JobType)
            .Select(g =>
            {
                var lastError = g.Where(j => j.Error is not null).MaxBy(j => j.ModifiedAt);
                return new JobTypeSummary(
                    g.Key,
                    Enum.GetValues<QueueJobProcessingStatus>().ToDictionary(s => s, s => g.Count(j => j.Status == s)),
                    g.Max(j => j.ProcessedAt),
                    lastError?.Error,
                    lastError?.ModifiedAt,
                    [],
                    false);
            })
            .ToList());

    public Task<JobRetryResult> RetryAsync(Guid jobId, CancellationToken ct = default)
        => Locked(() =>
        {
            if (!_jobs.TryGetValue(jobId, out var job)) return JobRetryResult.NotFound;
            if (job.Status is not (QueueJobProcessingStatus.SystemError or QueueJobProcessingStatus.BusinessError
                or QueueJobProcessingStatus.AttemptLimitExceeded or QueueJobProcessingStatus.Interrupted))
                return JobRetryResult.NotRetryable;

            SetStatus(job, QueueJobProcessingStatus.Created);
            job.ExecuteCounter = 0;
            if (_statuses.TryGetValue(jobId, out var status))
            {
                status.Status = JobStatus.Queued;
                status.UpdatedAt = Now;
            }

            return JobRetryResult.Requeued;
        });
}
