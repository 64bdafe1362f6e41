namespace Elladex.Queue.Internal;

/// <summary>
/// Регистрация <see cref="Abstractions.ITenantListProvider"/> с интервалом его фонового опроса.
/// </summary>
internal sealed record TenantListProviderRegistration(
    /// <summary>Интервал фонового опроса <see cref="Abstractions.ITenantListProvider.GetTenantsAsync"/>.</summary>
    TimeSpan PollInterval);
