namespace Elladex.Queue.Abstractions;

/// <summary>
/// Снимок состояния задачи очереди, возвращаемый <see cref="IJobStatusStore.GetAsync"/>.
/// </summary>
/// <param name="Id">Идентификатор записи очереди</param>
/// <param name="JobType">Полное имя типа задачи</param>
/// <param name="Status">Текущий статус (значения <see cref="JobStatus"/>)</param>
/// <param name="Stage">Этап выполнения (опциональный свободный текст от обработчика)</param>
/// <param name="Progress">Прогресс в процентах 0..100 (дискретный)</param>
/// <param name="ResultRef">Ссылка на результат в виде строки; интерпретируется вызывающим кодом</param>
/// <param name="ErrorMessage">Текст последней ошибки, если задача упала</param>
/// <param name="CompanyId">Компания задачи; null для безтенантной</param>
/// <param name="OwnerUserId">Пользователь-конечный получатель уведомлений; null если не задан</param>
/// <param name="CreatedAt">Когда запись создана (UTC)</param>
/// <param name="UpdatedAt">Когда запись обновлена последний раз (UTC)</param>
public readonly record struct JobStatusSnapshot(
    Guid Id,
    string JobType,
    JobStatus Status,
    string? Stage,
    int? Progress,
    string? ResultRef,
    string? ErrorMessage,
    Guid? CompanyId,
    Guid? OwnerUserId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt
);
