namespace Elladex.Queue.Abstractions;

/// <summary>Результат повторного запуска задачи.</summary>
public enum JobRetryResult
{
    Requeued,
    NotFound,
    /// <summary>
    /// The job was found but is not eligible for a retry.
    /// </summary>
    NotRetryable,
}
