namespace Elladex.Queue.Abstractions;

/// <summary>
/// Структурированное представление расписания задачи для кросс-процессной диагностики.
/// Одно из трёх взаимоисключающих полей заполнено репозиторием — <see cref="Cron"/> для
/// крон-расписаний, <see cref="Interval"/> — для интервальных, <see cref="RunOnStartup"/> — для разовой задачи при статапе.
/// </summary>
/// <param name="SourceType">Полное имя типа источника расписания</param>
/// <param name="Cron">Cron-выражение. Null для интервальных слотов.</param>
/// <param name="Interval">Интервал между запусками. Null для cron- и RunOnStartup-слотов.</param>
/// <param name="RunOnStartup">True для слота, помеченного атрибутом <c>[RunOnStartup]</c></param>
/// <param name="Tenanted">True для <c>IsTenanted</c> — запись тиражируется на каждую `active` компанию</param>
/// <param name="NextRunUtc">Ближайший момент срабатывания. Null, если срабатываний больше не будет.</param>
public sealed record JobScheduleInfo(
    string SourceType,
    string? Cron,
    TimeSpan? Interval,
    bool RunOnStartup,
    bool Tenanted,
    DateTimeOffset? NextRunUtc
);
