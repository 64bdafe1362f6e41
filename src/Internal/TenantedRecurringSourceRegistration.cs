namespace Elladex.Queue.Internal;

/// <summary>
/// Регистрация tenanted-генератора для хоста: тип источника, его jobType и параметры расписания.
/// </summary>
internal sealed record TenantedRecurringSourceRegistration(
    /// <summary>Тип <see cref="Abstractions.ITenantedRecurringJobSource"/> в DI.</summary>
    Type SourceType,
    /// <summary>Тип задачи генератора.</summary>
    string JobType,
    /// <summary>Cron-выражение генератора.</summary>
    string Cron,
    /// <summary>Генерировать однократно на старте цикла.</summary>
    bool RunOnStartup,
    /// <summary>Тик одного тенанта строго одним процессом (лидерский лок).</summary>
    bool SingleInstance);
