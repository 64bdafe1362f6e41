/*
 * Backs the queue's admin operations. List queries are validated and then passed to the admin
 * store, as are detail reads and retries. Cancellation goes through the status store, which must
 * be a real one, and then marks the queued job skipped. The summary merges stored statistics with
 * the schedules of registered recurring sources and with the job types configured in queue
 * options.
 */
using Microsoft.Extensions.Options;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

internal sealed class JobAdminService : IJobAdminService
{
    private readonly IJobAdminStore store;
    private readonly IQueueJobStore jobStore;
    private readonly IOptions<QueueOptions> options;
    private readonly IEnumerable<RecurringJobSourceRegistration> recurringSources;
    private readonly IEnumerable<TenantedRecurringSourceRegistration> tenantedSources;
    private readonly IJobStatusStore statusStore;
    private readonly TimeProvider _timeProvider;

    public JobAdminService(
        IJobAdminStore store,
        IQueueJobStore jobStore,
        IOptions<QueueOptions> options,
        IEnumerable<RecurringJobSourceRegistration> recurringSources,
        IEnumerable<TenantedRecurringSourceRegistration> tenantedSources,
        IJobStatusStore? statusStore = null,
        TimeProvider? timeProvider = null)
    {
        this.store = store;
        this.jobStore = jobStore;
        this.options = options;
        this.recurringSources = recurringSources;
        this.tenantedSources = tenantedSources;
        // This field may hold null when no status store was supplied; CancelAsync checks for that
        // before using it.
        this.statusStore = statusStore!;
        this._timeProvider = timeProvider ?? TimeProvider.System;
    }

    public Task<JobAdminPage> ListAsync(JobAdminQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Pages are numbered from 1, and the page size must lie in 1..200; any other value throws
        // before the store is queried.
        ArgumentOutOfRangeException.ThrowIfLessThan(query.Page, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(query.PageSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(query.PageSize, 200);
        return store.ListAsync(query, ct);
    }

    public Task<JobAdminDetails?> GetAsync(Guid jobId, CancellationToken ct = default)
        => store.GetAsync(jobId, ct);

    public Task<JobRetryResult> RetryAsync(Guid jobId, CancellationToken ct = default)
        => store.RetryAsync(jobId, ct);

    public async Task<bool> CancelAsync(Guid jobId, CancellationToken ct = default)
    {
        // The no-op store would report nothing cancelled, so it is rejected like a missing store,
        // giving a clear configuration error.
        if (statusStore is null or NullJobStatusStore)
        {
            throw new InvalidOperationException(
                "Для отмены задач подключите хранилище статусов через AddElladexQueuePostgresJobStatus().");
        }

        var cancelled = await statusStore.SetCancelledAsync(jobId, ct).ConfigureAwait(false);
        // The queue row is marked skipped only after the status row reports that the cancellation
        // succeeded.
        if (cancelled)
        {
            await jobStore.SetSkippedStatusAsync(jobId).ConfigureAwait(false);
        }

        return cancelled;
    }

    public async Task<IReadOnlyList<JobTypeSummary>> GetSummaryAsync(
        DateTimeOffset since,
        CancellationToken ct = default)
    {
        // Stored summaries are keyed by ordinal string comparison; ToDictionary throws if the
        // store returns the same job type twice.
        var stored = (await store.GetSummaryAsync(since, ct).ConfigureAwait(false))
            .ToDictionary(s => s.JobType, StringComparer.Ordinal);
        var now = _timeProvider.GetUtcNow();

        // Interval sources get their next run as now plus the interval, and cron sources get the
        // next UTC occurrence. Tenanted sources are flagged and get no next run. The lookup yields
        // an empty sequence for job types that have no source.
        var schedules = recurringSources
            .Select(source => (source.JobType, Schedule: new JobScheduleInfo(
                source.SourceType.FullName!,
                source.Cron?.ToString(),
                source.Cron is null ? source.Interval : null,
                source.RunOnStartup,
                false,
                source.Cron is null
                    ? now + source.Interval
                    : source.Cron.GetNextOccurrence(now, TimeZoneInfo.Utc))))
            .Concat(tenantedSources.Select(source => (source.JobType, Schedule: new JobScheduleInfo(
                source.SourceType.FullName!,
                source.Cron,
                null,
                source.RunOnStartup,
                true,
                null))))
            .ToLookup(item => item.JobType, item => item.Schedule, StringComparer.Ordinal);

        var result = new List<JobTypeSummary>();
        // Job types from stored data and from options are merged and sorted ordinally. Example:
        // stored {a} and options {b} give a, then b. Here b gets zero counts for every status and
        // RegisteredInProcess true, while a gets false.
        result.AddRange(stored.Keys.Union(options.Value.JobTypes.Keys, StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Select(jobType =>
            {
                var summary = stored.GetValueOrDefault(jobType) ?? new JobTypeSummary(
                    jobType,
                    Enum.GetValues<QueueJobProcessingStatus>()
                        .ToDictionary(status => status, _ => 0),
                    null, null, null, [], false);
                return summary with
                {
                    Schedules = [.. schedules[jobType]],
                    RegisteredInProcess = options.Value.JobTypes.ContainsKey(jobType)
                };
            }));
        return result;
    }
}
