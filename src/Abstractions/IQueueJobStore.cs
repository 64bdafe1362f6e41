namespace Elladex.Queue.Abstractions;

/// <summary>Доступ к данным очереди: запись в таблицу и чтение партий для воркера.
/// Реализация живёт в конкретном провайдере.
/// </summary>
public interface IQueueJobStore
{
    /// <summary>Есть ли в таблице задача с таким уникальным ключом (<c>type</c> + параметры).</summary>
    Task<bool> ExistsByJobKeyAsync(string jobKey, CancellationToken ct = default);

    /// <summary>Из переданных <paramref name="jobKeys"/> отобрать те, которых ещё нет в таблице.</summary>
    Task<IReadOnlyList<string>> FilterNotExistingJobKeysAsync(IReadOnlyCollection<string> jobKeys, CancellationToken ct = default);

    /// <summary>Добавить новую запись в таблицу очереди.</summary>
    Task AddAsync(NewQueueJob job, CancellationToken ct = default);

    /// <summary>Батч-вставка записей в таблицу очереди одной операцией.</summary>
    Task AddRangeAsync(IReadOnlyCollection<NewQueueJob> jobs, CancellationToken ct = default);

    /// <summary>Снапшот job-ы.</summary>
    Task<QueueJobState> GetAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Выбрать и зафиксировать партию job-ов для обработки воркером.
    /// </summary>
    Task<IReadOnlyList<QueueItem>> ClaimJobsToProcessAsync(int batchSize, CancellationToken ct = default);

    /// <summary>
    /// Начать транзакцию на отдельном соединении к БД очереди.
    /// </summary>
    Task<IQueueJobTransaction> BeginProcessingTransactionAsync(CancellationToken ct = default);

    /// <summary>
    /// Moves the job to PROCESSING. Like the other status setters here, it takes no
    /// CancellationToken, so a caller's token cannot cancel the update. A job left in PROCESSING
    /// with no later terminal status is what ResetStuckJobsAsync returns to the queue. This call
    /// does not touch EXECUTE_COUNT: IncExecuteCounterAsync is a separate call, and
    /// QueueJobState.ExecuteCounter shows its result.
    /// </summary>
    Task SetProcessingStatusAsync(Guid jobId);

    /// <summary>→ PROCESSED</summary>
    Task SetProcessedStatusAsync(Guid jobId);

    /// <summary>→ <see cref="QueueJobProcessingStatus.AttemptLimitExceeded"/></summary>
    Task SetAttemptLimitExceededStatusAsync(Guid jobId);

    /// <summary>→ BUSINESS_ERROR + ERROR</summary>
    Task SetBusinessErrorStatusAsync(Guid jobId, string error);

    /// <summary>→ SYSTEM_ERROR + ERROR</summary>
    Task SetSystemErrorStatusAsync(Guid jobId, string error);

    /// <summary>→ PARTIALLY_PROCESSED</summary>
    Task SetPartiallyProcessedStatusAsync(Guid jobId);

    /// <summary>→ SKIPPED</summary>
    Task SetSkippedStatusAsync(Guid jobId);

    /// <summary>→ INTERRUPTED</summary>
    Task SetInterruptedStatusAsync(Guid jobId);

    /// <summary>EXECUTE_COUNT+1</summary>
    Task IncExecuteCounterAsync(Guid jobId);

    /// <summary>Вернуть зависшие в PROCESSING job-ы в очередь</summary>
    Task ResetStuckJobsAsync(CancellationToken ct = default);

    /// <summary>Очистка старых записей по <see cref="QueueRetentionPolicy"/></summary>
    Task CleanOutdatedAsync(QueueRetentionPolicy policy, CancellationToken ct = default);
}
