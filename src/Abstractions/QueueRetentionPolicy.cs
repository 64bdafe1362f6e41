namespace Elladex.Queue.Abstractions;

/// <summary>
/// Политика очистки таблицы queue.queue_job: сколько хранить джобы в зависимости от финального статуса.
/// </summary>
/// <param name="ProcessedTtl">TTL успешных джоб.</param>
/// <param name="SystemErrorTtl">TTL системных ошибок.</param>
/// <param name="BusinessErrorTtl">TTL бизнес-ошибок.</param>
public readonly record struct QueueRetentionPolicy(
    TimeSpan ProcessedTtl,
    TimeSpan SystemErrorTtl,
    TimeSpan BusinessErrorTtl);
