namespace Elladex.Queue.Abstractions;

/// <summary>
/// Источник job-ов по расписанию.
/// </summary>
public interface IRecurringJobSource
{
    /// <summary>Тип создаваемых job-ов.</summary>
    string JobType { get; }

    /// <summary>Собрать job-ы, которые нужно создать.</summary>
    Task<IReadOnlyCollection<IJobData>> GenerateAsync(CancellationToken ct = default);
}
