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
}
