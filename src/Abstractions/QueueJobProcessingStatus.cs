namespace Elladex.Queue.Abstractions;

/// <summary>
/// Статус обработки job-ы в таблице queue.queue_job.
/// </summary>
public enum QueueJobProcessingStatus
{
    /// <summary>Создана</summary>
    Created = 0,

    /// <summary>Поставлена в очередь</summary>
    Enqueue = 1,

    /// <summary>Берется в обработку</summary>
    Processing = 2,

    /// <summary>Обработана с успешным результатом</summary>
    Processed = 3,

    /// <summary>Обработана частично</summary>
    PartiallyProcessed = 4,

    /// <summary>Системная ошибка</summary>
    SystemError = 5,

    /// <summary>Бизнес-ошибка</summary>
    BusinessError = 6,

    /// <summary>Исчерпан лимит попыток</summary>
    AttemptLimitExceeded = 7,

    /// <summary>Пропущена</summary>
    Skipped = 8,

    /// <summary>Прервана</summary>
    Interrupted = 9,
}
