using Cronos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Context;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
///     Регистрация генератора повторяющихся задач: тип источника и его расписание. Базовый JobType
///     берётся из <see cref="IRecurringJobSource.JobType" /> на этапе выполнения.
/// </summary>
internal sealed record RecurringJobSourceRegistration(
    Type SourceType,
    string JobType,
    CronExpression? Cron,
    TimeSpan Interval,
    bool RunOnStartup,
    bool SingleInstance
);

/// <summary>
///     Циклично генерирует повторяющиеся задачи от зарегистрированных источников — по cron-расписанию либо с заданным
///     интервалом. Сгенерированные задачи ставятся в очередь через <see cref="IQueuePublisher" /> и обрабатываются
///     стандартным подписчиком. <see cref="RecurringJobRetry" /> повторяет генерацию и постановку при транзиентных
///     ошибках. Для источников single instance генерация идёт только в инстансе, захватившем
///     <see cref="IPartitionLock" />.
/// </summary>
internal sealed class RecurringJobHostedService(
    IServiceScopeFactory scopeFactory,
    IPartitionLock partitionLock,
    IEnumerable<RecurringJobSourceRegistration> registrations,
    IOptions<QueueOptions> options,
    ILogger<RecurringJobHostedService> logger,
    TimeProvider? timeProvider = null
) : BackgroundService
{
    /// <summary>
    ///     Префикс ключа advisory-lock лидера, чтобы ключи не пересекались с ключами партиций того же
    ///     <see cref="IPartitionLock" />.
    /// </summary>
    private const string LeaderLockKeyPrefix = "recurring:";

    /// <summary>Наибольшее ожидание одного вызова Task.Delay в cron-цикле.</summary>
    private static readonly TimeSpan MaxTimerWait = TimeSpan.FromDays(30);

    /// <summary>
    /// The registrations are copied once, so the emptiness check and the loops all see the same
    /// set.
    /// </summary>
    private readonly RecurringJobSourceRegistration[] _registrations = registrations.ToArray();
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly IPartitionLock _partitionLock = partitionLock;
    private readonly IOptions<QueueOptions> _options = options;
    private readonly ILogger<RecurringJobHostedService> _logger = logger;
    private readonly TimeProvider? _timeProvider = timeProvider;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When processing is disabled or nothing is registered, ExecuteAsync finishes at once and
        // no loops are started.
        if (!_options.Value.BackgroundProcessingEnabled || _registrations.Length == 0)
        {
            return;
        }

        // Yield so that the host's startup does not wait for the synchronous part of this method.
        await Task.Yield();

        // If the host stops during the startup delay, no source loop is started.
        if (!await DelayStartupAsync(stoppingToken))
        {
            return;
        }

        // One independent loop runs per registration, so a slow source does not hold back the
        // others.
        await Task.WhenAll(_registrations.Select(reg => RunSourceLoopAsync(reg, stoppingToken)));
    }

    /// <summary>
    ///     Отсрочка старта генерации повторяющихся задач на <see cref="QueueOptions.RecurringStartupDelay" />.
    /// </summary>
    /// <returns><see langword="false" /> — если отмена пришла во время ожидания.</returns>
    private async Task<bool> DelayStartupAsync(CancellationToken ct)
    {
        var delay = _options.Value.RecurringStartupDelay;
        if (delay <= TimeSpan.Zero)
        {
            return true;
        }

        _logger.LogInformation("Генерация повторяющихся задач отложена на {Delay} после старта", delay);

        try
        {
            await Task.Delay(delay, ct);

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Запускает cron-цикл источника, если задано расписание, иначе интервальный цикл.</summary>
    private async Task RunSourceLoopAsync(RecurringJobSourceRegistration registration, CancellationToken ct)
    {
        if (registration.Cron is { } cron)
        {
            await RunCronLoopAsync(registration, cron, ct);
        }
        else
        {
            await RunIntervalLoopAsync(registration, ct);
        }
    }

    private async Task RunIntervalLoopAsync(RecurringJobSourceRegistration registration, CancellationToken ct)
    {
        // The immediate run is one blocking attempt; PeriodicTimer then keeps the fixed cadence.
        await GenerateAndPublishAsync(registration, ct);

        // The interval must be positive, because PeriodicTimer rejects zero or negative periods.
        // If a tick runs longer than the interval, the missed ticks collapse into one, so the next
        // wait returns immediately.
        using var timer = new PeriodicTimer(registration.Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                await GenerateAndPublishAsync(registration, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RunCronLoopAsync(RecurringJobSourceRegistration registration, CronExpression cron, CancellationToken ct)
    {
        var timeProvider = _timeProvider ?? TimeProvider.System;
        try
        {
            if (registration.RunOnStartup)
            {
                await GenerateAndPublishAsync(registration, ct);
            }

            while (!ct.IsCancellationRequested)
            {
                var now = timeProvider.GetUtcNow().UtcDateTime;
                // GetNextOccurrence excludes the given moment, so a tick that just fired is not
                // fired again.
                var next = cron.GetNextOccurrence(now, TimeZoneInfo.Utc);
                // A null result means the expression has no future occurrences. The loop then ends
                // for good, until the host restarts.
                if (next is null)
                {
                    _logger.LogWarning("Cron {JobType} больше не даёт срабатываний — остановка источника", registration.JobType);

                    return;
                }

                await DelayUntilAsync(next.Value, timeProvider, ct);

                await GenerateAndPublishAsync(registration, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task GenerateAndPublishAsync(RecurringJobSourceRegistration registration, CancellationToken ct)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            // The registered type must implement IRecurringJobSource and be resolvable from DI. If
            // it is not, the cast or the resolve fails, and the failure is logged on every tick.
            var source = (IRecurringJobSource) scope.ServiceProvider.GetRequiredService(registration.SourceType);
            var publisher = scope.ServiceProvider.GetRequiredService<IQueuePublisher>();

            // Тег лога по JobType.
            using (LogContext.PushProperty("JobType", source.JobType))
            {
                // Single instance: only the instance that holds the lock generates. A conflict is not an error
                // (another replica generates) — skip the tick; the cycle repeats on the schedule. The lock is held
                // for the whole tick, including retries of a transient generation error.
                IAsyncDisposable? leaderLock = registration.SingleInstance
                    ? await _partitionLock.TryAcquireAsync(LeaderLockKeyPrefix + source.JobType, ct)
                    : NoopHandle.Instance;

                try
                {
                    // A busy leader lock skips only this tick. There is no catch-up, and the next
                    // scheduled tick tries again.
                    if (leaderLock is null)
                    {
                        _logger.LogDebug("Генерация {JobType} выполняется другим инстансом — пропуск тика", source.JobType);

                        return;
                    }

                    // A transient generation or publication error is retried. Each attempt generates a fresh batch.
                    await RecurringJobRetry.ExecuteAsync(async () =>
                    {
                        var created = await source.GenerateAsync(ct);
                        // An empty batch publishes nothing and logs nothing.
                        if (created.Count == 0)
                        {
                            return;
                        }

                        var ids = await publisher.EnqueueRangeAsync(source.JobType, created, ct);
                        _logger.LogInformation("Поставлено {Count} повторяющихся задач {JobType}", ids.Count, source.JobType);
                    }, _timeProvider ?? TimeProvider.System, _logger, ct);
                }
                finally
                {
                    // NoopHandle is never null, and disposing it does nothing. Only a real leader
                    // lock is released here.
                    if (leaderLock is not null)
                    {
                        await leaderLock.DisposeAsync();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the host's stop is rethrown, so that the cron and interval loops stop. Any other
            // error, a cancellation from an internal timeout too, is logged, and the loop keeps its schedule.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при генерации повторяющихся задач из {Source}", registration.SourceType.Name);
        }
    }

    /// <summary>
    ///     Ждёт момента <paramref name="nextUtc" /> по часам <paramref name="timeProvider" />. Task.Delay ждёт не дольше
    ///     ~49 суток, поэтому долгое ожидание идёт частями, каждый раз от текущего времени.
    /// </summary>
    internal static async Task DelayUntilAsync(DateTime nextUtc, TimeProvider timeProvider, CancellationToken ct)
    {
        for (var wait = nextUtc - timeProvider.GetUtcNow().UtcDateTime; wait > TimeSpan.Zero;
             wait = nextUtc - timeProvider.GetUtcNow().UtcDateTime)
        {
            await Task.Delay(wait < MaxTimerWait ? wait : MaxTimerWait, timeProvider, ct);
        }
    }

    /// <summary>Токен-заглушка для варианта не single instance: <see cref="NoopHandle.Instance" /> всегда «захвачен».</summary>
    private sealed class NoopHandle : IAsyncDisposable
    {
        public static readonly NoopHandle Instance = new();

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
///     Повтор генерации и постановки повторяющихся задач. Транзиентные ошибки повторяются с нарастающими
///     задержками; каждая попытка генерирует задачи заново. Если задача всё же не встанет в очередь, следующий
///     цикл источника сгенерирует её заново.
/// </summary>
internal static class RecurringJobRetry
{
    /// <summary>
    /// There are three delays, so there are at most four attempts. In the worst case the waits are
    /// 5s + 30s + 2m, which is 2m35s, before the last error escapes.
    /// </summary>
    private static readonly TimeSpan[] _delays = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)];

    public static async Task ExecuteAsync(Func<Task> action, TimeProvider timeProvider, ILogger logger, CancellationToken ct)
    {
        var attempt = 0;

        while (true)
        {
            try
            {
                // Cancellation is checked before every attempt, including the one that follows a
                // delay.
                ct.ThrowIfCancellationRequested();
                await action();

                break;
            }
            catch (Exception ex) when (attempt < _delays.Length && QueueTransientErrors.IsTransient(ex))
            {
                var wait = _delays[attempt];

                logger.LogWarning(ex, "Временная ошибка генерации или постановки задач, повтор через {Delay}", wait);
                await Task.Delay(wait, timeProvider, ct);
            }

            // This is reached only after a caught error, because a success breaks out before it.
            attempt++;
        }
    }
}
