namespace Elladex.Queue.Internal;

/// <summary>
/// Задает текущую job-у для отчётов о её статусе.
/// </summary>
internal interface IJobStatusReporterScope
{
    /// <summary>
    /// Call this before reporting, because reporter methods take no job id.
    /// </summary>
    void SetCurrentJob(Guid jobId);
}
