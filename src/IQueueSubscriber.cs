namespace Elladex.Queue;

/// <summary>
/// Подписка на типы джоб: на каждый тип джобы регистрирует долгоживущий обработчик,
/// который ждет сообщения из очереди и отдает job-ы воркеру (<see cref="IQueueProcessor"/>) на обработку.
/// </summary>
public interface IQueueSubscriber
{
    /// <summary>
    /// Запустить фоновый цикл обработки для указанного типа джобы.
    /// </summary>
    Task SubscribeAsync(string jobType, CancellationToken ct = default);
}
