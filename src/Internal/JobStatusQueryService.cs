/*
 * Returns a job's status only to its own tenant. The company must match, and the owner is checked
 * only when both a user id and a stored owner exist. Null therefore hides both missing and foreign
 * jobs.
 */
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

internal sealed class JobStatusQueryService : IJobStatusQueryService
{
    private readonly IJobStatusStore _statusStore;

    public JobStatusQueryService(IJobStatusStore statusStore)
    {
        _statusStore = statusStore;
    }

    public async Task<JobStatusSnapshot?> GetForTenantAsync(Guid jobId, Guid companyId,
        Guid? userId = null, CancellationToken ct = default)
    {
        var snapshot = await _statusStore.GetAsync(jobId, ct);
        if (snapshot is null || snapshot.Value.CompanyId != companyId) return null;
        if (userId is not null && snapshot.Value.OwnerUserId is not null && snapshot.Value.OwnerUserId != userId)
            return null;
        return snapshot;
    }
}
