namespace Elladex.Queue.Abstractions;

/// <summary>
/// Обработчик одного типа фоновой job-и.
/// </summary>
public interface IJobProcessor
{
    /// <summary>Тип job-ы, который обрабатывает этот процессор — ключ, по которому его находит фабрика.</summary>
    string JobType { get; }

    /// <summary>Обработать job-у по её сериализованным данным.</summary>
    Task ProcessByJobDataAsync(string jobDataJson, CancellationToken ct = default);
}


/// <summary>
/// Обработчик конкретного типа <c>TJobData</c>.
/// </summary>
public interface IJobProcessor<in TJobData> : IJobProcessor
    where TJobData : class, IJobData
{
    /// <summary>
    /// Typed entry point. ProcessByJobDataAsync gets the same job as JSON. Because TJobData is
    /// contravariant, a processor for a base type accepts derived data.
    /// </summary>
    Task ProcessAsync(TJobData jobData, CancellationToken ct = default);
}
