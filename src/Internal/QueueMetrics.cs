/*
 * Counts queue jobs on a counter named elladex.queue.jobs.skipped, which lives on one static meter
 * shared by all instances; each call adds one, tagged with the job type.
 */
using System.Diagnostics.Metrics;

namespace Elladex.Queue.Internal;

/// <summary>Метрики очереди.</summary>
internal sealed class QueueMetrics
{
    private static readonly Meter Meter = new("Elladex.Queue");
    private readonly Counter<long> _skipped = Meter.CreateCounter<long>("elladex.queue.jobs.skipped");

    /// <summary>Задача пропущена из-за занятой партиции.</summary>
    public void Skipped(string jobType) => _skipped.Add(1, new KeyValuePair<string, object?>("job_type", jobType));
}
