namespace Elladex.Queue.Abstractions;

/// <summary>
/// Снимок состояния одного типа задач для интерфейса диагностики.
/// Возвращается агрегирующим методом <see cref="IJobAdminStore.GetSummaryAsync"/>.
/// </summary>
/// <param name="JobType">Полное имя типа задачи</param>
/// <param name="CountsByStatus">Количество записей очереди по статусу (<see cref="QueueJobProcessingStatus"/>)</param>
/// <param name="LastProcessedAt">Момент последней обработки (ProcessedOn), null если обработок ещё не было</param>
/// <param name="LastError">Текст последней ошибки обработки, null если ошибок не было</param>
/// <param name="LastErrorAt">Момент последней ошибки обработки, null если ошибок не было</param>
/// <param name="Schedules">Расписания (cron / интервальные триггеры) задачи из всех процессов</param>
/// <param name="RegisteredInProcess">True, если в текущем процессе зарегистрирован обработчик этого типа</param>
public sealed record JobTypeSummary(
    string JobType,
    IReadOnlyDictionary<QueueJobProcessingStatus, int> CountsByStatus,
    DateTimeOffset? LastProcessedAt,
    string? LastError,
    DateTimeOffset? LastErrorAt,
    IReadOnlyList<JobScheduleInfo> Schedules,
    bool RegisteredInProcess
);
