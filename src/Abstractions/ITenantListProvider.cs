namespace Elladex.Queue.Abstractions;

/// <summary>
/// Список тенантов для мульти-тенантного источника job-ов.
/// </summary>
public interface ITenantListProvider
{
    /// <summary>Полный текущий список тенантов.</summary>
    Task<IReadOnlyCollection<ITenantSchedulingInfo>> GetTenantsAsync(CancellationToken ct = default);

    /// <summary>Список тенантов изменился.</summary>
    event Func<CancellationToken, Task>? Changed;
}
