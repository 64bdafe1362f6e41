namespace Elladex.Queue.Abstractions;

/// <summary>Фабрика обработчиков по типу job-ы.</summary>
public interface IJobProcessorFactory
{
    /// <summary>Вернуть обработчик для типа <paramref name="jobType"/>.</summary>
    IJobProcessor GetByJobType(string jobType);
}
