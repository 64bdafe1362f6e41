namespace Elladex.Queue.Abstractions;

/// <summary>
/// Отчёт о прогрессе текущей job-ы: стадии / прогресс / ссылка на результат.
/// </summary>
public interface IJobStatusReporter
{
    /// <summary>Стадия и (опц.) прогресс 0..100.</summary>
    Task ReportStageAsync(string stage, int? progress = null, CancellationToken ct = default);

    /// <summary>Ссылка на результат.</summary>
    Task SetResultRefAsync(string resultRef, CancellationToken ct = default);
}
