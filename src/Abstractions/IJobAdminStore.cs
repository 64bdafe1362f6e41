namespace Elladex.Queue.Abstractions;

/// <summary>Выборки для монитора. Реализация — queue-провайдер.</summary>
public interface IJobAdminStore
{
    /// <summary>Список задач по фильтрам из <paramref name="query"/> + общее число под ними (для пагинации).</summary>
    Task<JobAdminPage> ListAsync(JobAdminQuery query, CancellationToken ct = default);

    /// <summary>Полная карточка одной задачи или <c>null</c>, если такой нет.</summary>
    Task<JobAdminDetails?> GetAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>Сводка по типам задач начиная с <paramref name="since"/>.</summary>
    Task<IReadOnlyList<JobTypeSummary>> GetSummaryAsync(DateTimeOffset since, CancellationToken ct = default);

    /// <summary>Повторить неуспешную задачу. См. <see cref="IJobAdminService.RetryAsync"/>.</summary>
    Task<JobRetryResult> RetryAsync(Guid jobId, CancellationToken ct = default);
}
