namespace Elladex.Queue.Abstractions;

/// <summary>Операционный API по фоновым задачам (мониторинг: статистика / ошибки / отмена / перезапуск).</summary>
public interface IJobAdminService
{
    // ── мониторинг ───────────────────────────────────────────────────────────

    /// <summary>Список задач с фильтрами.</summary>
    Task<JobAdminPage> ListAsync(JobAdminQuery query, CancellationToken ct = default);

    /// <summary>Одна задача по id или <c>null</c>.</summary>
    Task<JobAdminDetails?> GetAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>Сводка по типам задач за период (время — UTC).</summary>
    Task<IReadOnlyList<JobTypeSummary>> GetSummaryAsync(DateTimeOffset since, CancellationToken ct = default);

    // ── действия ─────────────────────────────────────────────────────────────

    /// <summary>Запросить отмену выполнения. <c>true</c> — запрос принят.</summary>
    Task<bool> CancelAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>Повторить завершившуюся неуспешно задачу. Результат — <see cref="JobRetryResult"/>.</summary>
    Task<JobRetryResult> RetryAsync(Guid jobId, CancellationToken ct = default);
}
