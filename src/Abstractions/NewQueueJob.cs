namespace Elladex.Queue.Abstractions;

/// <summary>
/// Параметры для создания новой записи задачи в репозитории.
/// </summary>
/// <param name="Id">Идентификатор записи</param>
/// <param name="JobType">Полное имя типа обработчика (FullName)</param>
/// <param name="JobDataJson">Данные задачи в JSON</param>
/// <param name="JobKey">Уникальный ключ для UPSERT (позволяет обновлять запись вместо создания дубликата)</param>
/// <param name="PartitionKey">Ключ партиции для параллелизма (разные партиции — параллельно, одна — строго последовательно)</param>
public readonly record struct NewQueueJob(
    Guid Id,
    string JobType,
    string JobDataJson,
    string JobKey,
    string PartitionKey
);
