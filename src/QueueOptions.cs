using Elladex.Queue.Abstractions;

namespace Elladex.Queue;

/// <summary>Настройки очереди фоновых задач.</summary>
public sealed class QueueOptions
{
    /// <summary>Запускать ли фоновую обработку и генерацию повторяющихся задач в этом процессе.</summary>
    public bool BackgroundProcessingEnabled { get; set; } = true;

    /// <summary>Отсрочка старта генерации повторяющихся задач.</summary>
    public TimeSpan RecurringStartupDelay { get; set; } = TimeSpan.Zero;

    /// <summary>Задержка возврата задачи в очередь при занятой партиции.</summary>
    public TimeSpan RequeueDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Интервал опроса статуса выполняющейся задачи на предмет отмены.</summary>
    public TimeSpan CancellationPollInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Интервал диспетчера: возврат зависших задач и захват задач к обработке.</summary>
    public TimeSpan DispatchInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Сколько задач диспетчер захватывает за один тик.</summary>
    public int DispatchBatchSize { get; set; } = 100;

    /// <summary>Интервал очистки старых задач и статусов.</summary>
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Сколько хранить задачи в зависимости от финального статуса.</summary>
    public QueueRetentionPolicy Retention { get; set; } =
        new(TimeSpan.FromDays(7), TimeSpan.FromDays(30), TimeSpan.FromDays(30));

    /// <summary>Сколько хранить записи статусов задач.</summary>
    public TimeSpan StatusRetention { get; set; } = TimeSpan.FromDays(30);

    /// <summary>Настройки по типам задач (ключ — JobType).</summary>
    public Dictionary<string, JobTypeOptions> JobTypes { get; } = new(StringComparer.Ordinal);
}

/// <summary>Настройки одного типа задач.</summary>
public sealed class JobTypeOptions
{
    /// <summary>Число параллельных читателей типа.</summary>
    public int MaxParallelism { get; set; } = 1;

    /// <summary>Реакция на занятую партицию.</summary>
    public PartitionConflictPolicy PartitionConflictPolicy { get; set; } = PartitionConflictPolicy.Requeue;

    /// <summary>Сколько раз задача может быть запущена, прежде чем получит статус AttemptLimitExceeded.</summary>
    public int MaxAttempts { get; set; } = 3;
}
