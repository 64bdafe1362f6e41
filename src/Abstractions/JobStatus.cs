namespace Elladex.Queue.Abstractions;

/// <summary>Статус фоновой задачи в <c>queue_job_status</c>.</summary>
public enum JobStatus
{
    Queued = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    /// <summary>
    /// SetCancelledAsync returns false when the status did not actually change.
    /// </summary>
    Cancelled = 4,
}
