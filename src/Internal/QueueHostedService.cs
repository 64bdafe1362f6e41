/*
 * Runs the queue's background work: one subscription per job type configured in options, plus two
 * periodic loops. The dispatch loop returns stuck jobs, claims a batch and writes it to the
 * transport grouped by type. The cleanup loop removes old jobs and then old status records. All of
 * these run at once, and ExecuteAsync finishes only when every one of them has ended. Each loop
 * tick resolves its stores from a fresh DI scope, while the subscriber and transport are held for
 * the service's lifetime.
 */
using Elladex.Queue.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Elladex.Queue.Internal;

/// <summary>
///     Фоновая обработка очереди: подписчики на все зарегистрированные типы задач, диспетчер (возврат зависших и
///     захват задач к обработке с записью в транспорт) и очистка старых задач и статусов.
/// </summary>
internal sealed class QueueHostedService(
    IQueueSubscriber subscriber,
    IQueueStore queueStore,
    IServiceScopeFactory scopeFactory,
    IOptions<QueueOptions> options,
    ILogger<QueueHostedService> logger
) : BackgroundService
{
    private readonly IQueueSubscriber _subscriber = subscriber;
    private readonly IQueueStore _queueStore = queueStore;
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly QueueOptions _options = options.Value;
    private readonly ILogger<QueueHostedService> _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When disabled, nothing is subscribed, dispatched or cleaned in this process.
        if (!_options.BackgroundProcessingEnabled)
        {
            return;
        }

        // Yielding first lets host startup continue without waiting for synchronous work inside
        // the subscribers.
        await Task.Yield();

        // Job types that are not keys of JobTypes get no subscriber, so their items are never read
        // from the transport.
        await Task.WhenAll(_options.JobTypes.Keys
            .Select(jobType => _subscriber.SubscribeAsync(jobType, stoppingToken))
            .Append(RunLoopAsync(_options.DispatchInterval, DispatchAsync, stoppingToken))
            .Append(RunLoopAsync(_options.CleanupInterval, CleanupAsync, stoppingToken)));
    }

    /// <summary>Тик сразу на старте, затем каждые <paramref name="interval" />; ошибка тика логируется, цикл идёт дальше.</summary>
    private async Task RunLoopAsync(TimeSpan interval, Func<IServiceProvider, CancellationToken, Task> tick, CancellationToken ct)
    {
        // The do-while runs the first tick at once, then one per interval; if a tick outlasts the
        // interval, for example a 7 s tick with a 5 s interval, WaitForNextTickAsync returns
        // immediately and the next tick starts without pause.
        using var timer = new PeriodicTimer(interval);
        try
        {
            do
            {
                // A failing tick is logged and the loop continues; once stopping is requested the
                // filter skips logging, and an OperationCanceledException ends the loop quietly
                // through the outer catch.
                try
                {
                    await using var scope = _scopeFactory.CreateAsyncScope();
                    await tick(scope.ServiceProvider, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // The method name logs as DispatchAsync or CleanupAsync, which tells the two
                    // loops apart.
                    _logger.LogError(ex, "Ошибка фонового цикла очереди ({Tick})", tick.Method.Name);
                }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task DispatchAsync(IServiceProvider services, CancellationToken ct)
    {
        var jobStore = services.GetRequiredService<IQueueJobStore>();
        // Stuck jobs are reset before the claim in the same tick.
        await jobStore.ResetStuckJobsAsync(ct);
        var claimed = await jobStore.ClaimJobsToProcessAsync(_options.DispatchBatchSize, ct);
        // Items are grouped because the batch WriteAsync sends every item to the channel named by
        // the key.
        foreach (var items in claimed.GroupBy(item => item.JobType))
        {
            await _queueStore.WriteAsync(items, items.Key, ct);
        }
    }

    private async Task CleanupAsync(IServiceProvider services, CancellationToken ct)
    {
        // Jobs and status records are cleaned with separate retention settings, Retention and
        // StatusRetention.
        await services.GetRequiredService<IQueueJobStore>().CleanOutdatedAsync(_options.Retention, ct);
        await services.GetRequiredService<IJobStatusStore>().CleanOutdatedAsync(_options.StatusRetention, ct);
    }
}
