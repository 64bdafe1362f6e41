namespace Elladex.Queue.Abstractions;

/// <summary>
/// Мульти-тенантный источник job-ов по расписанию.
/// </summary>
public interface ITenantedRecurringJobSource
{
    /// <summary>Тип джобы (ключ очереди). Та же семантика, что <see cref="IRecurringJobSource.JobType"/>.</summary>
    string JobType { get; }

    /// <summary>Собрать job-ы для выбранного тенанта.</summary>
    Task<IReadOnlyCollection<IJobData>> GenerateForTenantAsync(ITenantSchedulingInfo tenant, CancellationToken ct = default);
}
