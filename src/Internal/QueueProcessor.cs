/*
 * Carries one queue item from the transport to a final state, keeping the queue job record and the
 * user-facing status record in step. The job is reloaded and dropped unless it is Created or
 * Enqueue, and the attempt limit is checked. The job is then marked Processing, its counter is
 * raised and its status is set to Running. Tenant initializers and the processor run under a token
 * that fires on host shutdown or when the watcher sees a cancellation. The outcome is written as
 * processed, partially processed, interrupted, or a business or system error chosen by the
 * optional classifier.
 */
using Elladex.Queue.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Elladex.Queue.Internal;

/// <summary>
///     Конвейер обработки одной задачи: проверка статуса и лимита попыток, перевод в Processing, вызов обработчика
///     под наблюдением <see cref="JobCancellationWatcher" /> и запись итогового статуса задачи и её статуса.
/// </summary>
internal sealed class QueueProcessor(
    IQueueJobStore jobStore,
    IJobStatusStore statusStore,
    IJobStatusReporterScope reporterScope,
    IJobProcessorFactory processorFactory,
    IEnumerable<IQueueTenantScopeInitializer> tenantScopeInitializers,
    IOptions<QueueOptions> options,
    ILogger<QueueProcessor> logger,
    IQueueErrorClassifier? errorClassifier = null
) : IQueueProcessor
{
    private readonly IQueueJobStore _jobStore = jobStore;
    private readonly IJobStatusStore _statusStore = statusStore;
    private readonly IJobStatusReporterScope _reporterScope = reporterScope;
    private readonly IJobProcessorFactory _processorFactory = processorFactory;
    private readonly IEnumerable<IQueueTenantScopeInitializer> _tenantScopeInitializers = tenantScopeInitializers;
    private readonly QueueOptions _options = options.Value;
    private readonly ILogger<QueueProcessor> _logger = logger;
    private readonly IQueueErrorClassifier? _errorClassifier = errorClassifier;

    public async Task ProcessQueueItemAsync(QueueItem item, CancellationToken ct = default)
    {
        var job = await _jobStore.GetAsync(item.JobId, ct);
        // Отменённая в очереди (Skipped) или уже взятая задача не выполняется.
        if (job.ProcessingStatus is not (QueueJobProcessingStatus.Created or QueueJobProcessingStatus.Enqueue))
        {
            _logger.LogInformation("Задача {JobType} Id=`{JobId}` в статусе {Status} — не выполняется",
                item.JobType, item.JobId, job.ProcessingStatus);
            return;
        }

        // A job type missing from options falls back to the default of JobTypeOptions, which is 3
        // attempts.
        var maxAttempts = _options.JobTypes.TryGetValue(item.JobType, out var jobTypeOptions)
            ? jobTypeOptions.MaxAttempts
            : new JobTypeOptions().MaxAttempts;
        // With 3 attempts, runs happen at counter values 0, 1 and 2; the next delivery sees 3, and
        // the job becomes AttemptLimitExceeded and its status Failed without running.
        if (job.ExecuteCounter >= maxAttempts)
        {
            await _jobStore.SetAttemptLimitExceededStatusAsync(item.JobId);
            await _statusStore.SetFailedAsync(item.JobId, $"Исчерпан лимит попыток ({maxAttempts})");
            _logger.LogWarning("Задача {JobType} Id=`{JobId}`: исчерпан лимит попыток ({MaxAttempts})",
                item.JobType, item.JobId, maxAttempts);
            return;
        }

        // Processing is set before the run, so a second delivery of the same item stops at the
        // status check above; the counter is raised before the processor runs, so a run that
        // crashes still uses up an attempt.
        await _jobStore.SetProcessingStatusAsync(item.JobId);
        await _jobStore.IncExecuteCounterAsync(item.JobId);
        await _statusStore.SetRunningAsync(item.JobId, ct);
        // Binds the reporter scope to this job id before any tenant or processor code runs.
        _reporterScope.SetCurrentJob(item.JobId);

        using var watcher = new JobCancellationWatcher(_statusStore, item.JobId, _options.CancellationPollInterval);
        // The linked token fires on either host cancellation or the watcher's token, and both the
        // initializers and the processor receive it.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, watcher.Token);
        try
        {
            foreach (var initializer in _tenantScopeInitializers)
            {
                // Initializers run in registration order before the processor, and an exception
                // from any of them is handled by the catch blocks below as a failure of the job.
                await initializer.InitializeAsync(item, job.JobDataJson!, linked.Token);
            }

            // The processor is chosen by job type and receives the stored JSON as it stands, with
            // no deserialization here.
            await _processorFactory.GetByJobType(item.JobType).ProcessByJobDataAsync(job.JobDataJson!, linked.Token);
            await _jobStore.SetProcessedStatusAsync(item.JobId);
            await _statusStore.SetSucceededAsync(item.JobId);
        }
        catch (PartiallyProcessedException)
        {
            // A partial result still counts as success in the status record.
            await _jobStore.SetPartiallyProcessedStatusAsync(item.JobId);
            await _statusStore.SetSucceededAsync(item.JobId);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // Отменена пользователем или останавливается хост: статус задачи остаётся как есть.
            await _jobStore.SetInterruptedStatusAsync(item.JobId);
            _logger.LogInformation("Задача {JobType} Id=`{JobId}` прервана", item.JobType, item.JobId);
        }
        catch (Exception ex)
        {
            // With no classifier, or with a null result from it, the error becomes SystemError;
            // any classification other than BusinessError is also stored as SystemError. For
            // example, the example processor's ArgumentException for an empty name becomes a
            // SystemError when no classifier is registered.
            var status = _errorClassifier?.Classify(ex) ?? QueueJobProcessingStatus.SystemError;
            if (status == QueueJobProcessingStatus.BusinessError)
            {
                await _jobStore.SetBusinessErrorStatusAsync(item.JobId, ex.Message);
            }
            else
            {
                await _jobStore.SetSystemErrorStatusAsync(item.JobId, ex.Message);
            }

            await _statusStore.SetFailedAsync(item.JobId, ex.Message);
            _logger.LogError(ex, "Ошибка обработки задачи {JobType} Id=`{JobId}` ({Status})", item.JobType, item.JobId, status);
        }
    }
}
