/*
 * Writes stage, progress and result reference to the status store for one job at a time.
 * SetCurrentJob must run first, because every report uses the job id held in the instance.
 */
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

internal sealed class JobStatusReporter : IJobStatusReporter, IJobStatusReporterScope
{
    private readonly IJobStatusStore _statusStore;
    private Guid _jobId;

    public JobStatusReporter(IJobStatusStore statusStore)
    {
        _statusStore = statusStore;
    }

    public void SetCurrentJob(Guid jobId) => _jobId = jobId;

    public Task ReportStageAsync(string stage, int? progress = null, CancellationToken ct = default)
        => _statusStore.SetStageAsync(_jobId, stage, progress, ct);

    public Task SetResultRefAsync(string resultRef, CancellationToken ct = default)
        => _statusStore.SetResultRefAsync(_jobId, resultRef, ct);
}
