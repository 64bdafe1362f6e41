namespace Elladex.Queue.Abstractions;

/// <summary>
/// Бросается обработчиком, когда работа выполнена лишь частично и должна быть
/// продолжена отдельной дочерней задачей: родительская запись
/// переводится в статус <see cref="QueueJobProcessingStatus.PartiallyProcessed"/>.
/// </summary>
public sealed class PartiallyProcessedException : Exception
{
    /// <summary>
    /// Создаёт исключение частичной обработки без описания
    /// </summary>
    public PartiallyProcessedException() { }

    /// <summary>
    /// Создаёт исключение частичной обработки
    /// </summary>
    /// <param name="message">Причина/описание частичной обработки</param>
    public PartiallyProcessedException(string message) : base(message) { }
}
