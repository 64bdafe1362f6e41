using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
///     Детерминированный подписчик: для каждого JobType — MaxParallelism параллельных читателей
///     (ровно столько, сколько задано в настройках JobType), каждый обрабатывает одну задачу за раз в своём
///     DI-scope через конвейер <see cref="IQueueProcessor" />. До обработки задача захватывает advisory-lock
///     по <see cref="QueueItem.PartitionKey" />: незанятые партиции параллелятся до N задач, занятые сериализуются.
/// </summary>
internal sealed class QueueSubscriber(
    IQueueStore queueStore,
    IServiceScopeFactory scopeFactory,
    IPartitionLock partitionLock,
    QueueMetrics metrics,
    IOptions<QueueOptions> options,
    ILogger<QueueSubscriber> logger
) : IQueueSubscriber
{
    private readonly IQueueStore _queueStore = queueStore;
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly IPartitionLock _partitionLock = partitionLock;
    private readonly QueueMetrics _metrics = metrics;
    private readonly ILogger<QueueSubscriber> _logger = logger;
    private readonly QueueOptions _options = options.Value;

    public async Task SubscribeAsync(string jobType, CancellationToken ct = default)
    {
        // A MaxParallelism of zero or less still gives one reader, and so does a job type missing
        // from the options. For example, a setting of 0 results in 1 reader.
        var workerCount = Math.Max(1, GetParallelism(jobType));

        var workers = Enumerable.Range(0, workerCount)
            .Select(_ => RunWorkerAsync(jobType, ct));

        // This completes only when every reader has left its loop. That normally happens only
        // after the token is cancelled.
        await Task.WhenAll(workers);
    }

    private int GetParallelism(string jobType)
    {
        return _options.JobTypes.TryGetValue(jobType, out var jobTypeOptions) ? jobTypeOptions.MaxParallelism : 1;
    }

    private async Task RunWorkerAsync(string jobType, CancellationToken ct)
    {
        try
        {
            // Cancellation from ReadAsync or from processing is treated as a normal shutdown of
            // this reader.
            while (!ct.IsCancellationRequested)
            {
                var item = await _queueStore.ReadAsync(jobType, ct);

                await ProcessWithPartitionLockAsync(item, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    ///     Выполняет задачу, предварительно захватив advisory-lock по <see cref="QueueItem.PartitionKey" />: пока
    ///     лок держится (весь конвейер + контроль), остальные задачи этой партиции ждут. Задачи без ключа
    ///     обрабатываются без лока.
    /// </summary>
    private async Task ProcessWithPartitionLockAsync(QueueItem item, CancellationToken ct)
    {
        // Без ключа партиции задачи ни с чем не сериализуются — лок не нужен.
        if (string.IsNullOrWhiteSpace(item.PartitionKey))
        {
            // No lock is taken here, so items without a key can run at the same time on as many
            // readers as there are.
            await ProcessAsync(item, ct);
            return;
        }

        // Неблокирующий захват: занятость партиции — не ошибка, задача переживает обработчик.
        await using var handle = await _partitionLock.TryAcquireAsync(item.PartitionKey, ct);
        // A null handle means the partition is already held elsewhere. The lock acquired above is
        // released only when this method returns, after ProcessAsync has finished.
        if (handle is null)
        {
            await OnPartitionConflictAsync(item, ct);

            return;
        }

        await ProcessAsync(item, ct);
    }

    /// <summary>
    ///     Реакция на занятую партицию согласно <see cref="PartitionConflictPolicy" />: Skip — задача пропускается
    ///     (кроме повторных попыток), Requeue — задача возвращается в очередь с задержкой (по умолчанию).
    /// </summary>
    private async Task OnPartitionConflictAsync(QueueItem item, CancellationToken ct)
    {
        // Retries are never skipped, even under the Skip policy. They go to the delayed requeue,
        // as all other conflicts do.
        if (GetConflictPolicy(item.JobType) == PartitionConflictPolicy.Skip && !item.IsRetry)
        {
            // Failures are logged and not rethrown, so the reader goes on to read the next item.
            await MarkSkippedAsync(item, ct);

            return;
        }

        RequeueWithDelay(item, ct);
    }

    private PartitionConflictPolicy GetConflictPolicy(string jobType)
    {
        // A job type with no options falls back to Requeue.
        return _options.JobTypes.TryGetValue(jobType, out var jobTypeOptions)
            ? jobTypeOptions.PartitionConflictPolicy
            : PartitionConflictPolicy.Requeue;
    }

    /// <summary>
    ///     Пропускает задачу из-за занятой партиции: запись задачи помечается как Skipped, запись статуса как
    ///     Cancel; из очереди запись уже удалена — задача уходит навсегда (by design, без ретрая).
    /// </summary>
    private async Task MarkSkippedAsync(QueueItem item, CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();

            var queueJobStore = scope.ServiceProvider.GetRequiredService<IQueueJobStore>();
            var jobStatusStore = scope.ServiceProvider.GetRequiredService<IJobStatusStore>();

            // The job record is set to Skipped first, then the status record to Cancel, both in
            // the same scope.
            await queueJobStore.SetSkippedStatusAsync(item.JobId);
            await jobStatusStore.SetCancelledAsync(item.JobId, ct);

            _metrics.Skipped(item.JobType);

            _logger.LogInformation(
                "Задача {JobType} Id=`{JobId}` пропущена (партиция `{PartitionKey}` занята)",
                item.JobType, item.JobId, item.PartitionKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось пометить задачу {JobType} Id=`{JobId}` как Skipped", item.JobType, item.JobId);
        }
    }

    private async Task ProcessAsync(QueueItem item, CancellationToken ct)
    {
        // Each item gets its own scope, so scoped services are never shared between items.
        using var scope = _scopeFactory.CreateScope();
        var processor = scope.ServiceProvider.GetRequiredService<IQueueProcessor>();

        await processor.ProcessQueueItemAsync(item, ct);
    }

    /// <summary>
    ///     Возвращает задачу в очередь спустя <see cref="QueueOptions.RequeueDelay" />, не блокируя читателя:
    ///     подписчик освобождается сразу и читает следующую задачу. Задержка нужна, чтобы занятая
    ///     партиция успела освободиться (иначе задача возвращалась бы в горячем цикле); задержка идёт в фоновой задаче.
    /// </summary>
    private void RequeueWithDelay(QueueItem item, CancellationToken ct)
    {
        // This is fire-and-forget. The reader returns at once and does not wait for the delay.
        _ = Task.Run(async () =>
        {
            try
            {
                // With a RequeueDelay of 2s, the item reappears about 2s later. Meanwhile the
                // partition holder has time to finish.
                await Task.Delay(_options.RequeueDelay, ct);

                await _queueStore.WriteAsync(item, ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось вернуть задачу {JobType} Id=`{JobId}` (партиция `{PartitionKey}`) в очередь", item.JobType, item.JobId, item.PartitionKey);
            }
        }, ct);
    }
}
