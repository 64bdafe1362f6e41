namespace Elladex.Queue.Abstractions;

/// <summary>Кооперативная отмена выполняющихся джоб.</summary>
public interface IJobCancellationService
{
    /// <summary>
    /// Запрашивает отмену задачи <paramref name="jobId"/> от имени <paramref name="companyId"/> / <paramref name="userId"/>.
    /// <c>true</c> — запрос принят; <c>false</c> — задачи нет, нет права или отменять уже нечего.
    /// </summary>
    Task<bool> RequestCancellationAsync(Guid jobId, Guid companyId, Guid? userId = null, CancellationToken ct = default);
}
