/*
 * Cancels a job for a tenant user. The status row must belong to the company, and when both a user
 * and an owner are known they must match. A missing job and a foreign job both return false. On
 * success the queued job is marked skipped.
 */
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

internal sealed class JobCancellationService : IJobCancellationService
{
    private readonly IJobStatusStore _statusStore;
    private readonly IQueueJobStore _jobStore;

    public JobCancellationService(IJobStatusStore statusStore, IQueueJobStore jobStore)
    {
        _statusStore = statusStore;
        _jobStore = jobStore;
    }

    public async Task<bool> RequestCancellationAsync(Guid jobId, Guid companyId,
        Guid? userId = null, CancellationToken ct = default)
    {
        var snapshot = await _statusStore.GetAsync(jobId, ct);
        if (snapshot is null || snapshot.Value.CompanyId != companyId) return false;
        if (userId is not null && snapshot.Value.OwnerUserId is not null && snapshot.Value.OwnerUserId != userId)
            return false;

        var cancelled = await _statusStore.SetCancelledAsync(jobId, ct);
        if (cancelled)
            await _jobStore.SetSkippedStatusAsync(jobId);
        return cancelled;
    }
}
