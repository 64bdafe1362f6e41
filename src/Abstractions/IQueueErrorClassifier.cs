namespace Elladex.Queue.Abstractions;

/// <summary>
/// Классификатор исключений: какие считать системными (<see cref="QueueJobProcessingStatus.SystemError"/>),
/// какие — бизнес (<see cref="QueueJobProcessingStatus.BusinessError"/>).
/// </summary>
public interface IQueueErrorClassifier
{
    /// <summary>Вернуть терминальный статус для упавшей job-ы.</summary>
    QueueJobProcessingStatus Classify(Exception exception);
}
