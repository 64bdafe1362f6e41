namespace Elladex.Queue.Abstractions;

/// <summary>
/// Запрос статуса фоновой задачи от имени тенанта.
/// </summary>
public interface IJobStatusQueryService
{
    /// <summary>
    /// <c>null</c> — задачи нет или нет права.
    /// </summary>
    Task<JobStatusSnapshot?> GetForTenantAsync(Guid jobId, Guid companyId, Guid? userId = null,
        CancellationToken ct = default);
}
