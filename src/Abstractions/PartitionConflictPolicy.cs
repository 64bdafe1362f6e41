namespace Elladex.Queue.Abstractions;

/// <summary>Реакция на занятую партицию.</summary>
public enum PartitionConflictPolicy
{
    /// <summary>
    /// Value 0 is the default, so an unset policy means Requeue.
    /// </summary>
    Requeue = 0,
    Skip = 1,
}
