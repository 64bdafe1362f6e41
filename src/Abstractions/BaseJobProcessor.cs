/*
 * Base processor that turns a JSON payload into the typed job data and passes it to the subclass's
 * ProcessAsync.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Elladex.Queue.Abstractions;

public abstract class BaseJobProcessor<TJobData>(ILogger logger) : IJobProcessor<TJobData> where TJobData : class, IJobData
{
    protected readonly ILogger Logger = logger;

    public abstract string JobType { get; }

    public abstract Task ProcessAsync(TJobData jobData, CancellationToken ct = default);

    public async Task ProcessByJobDataAsync(string jobDataJson, CancellationToken ct = default)
    {
        // Default serializer options are used, so property names must match case exactly; a JSON
        // null literal yields null and throws here, naming the job type.
        var jobData = JsonSerializer.Deserialize<TJobData>(jobDataJson) ??
                      throw new InvalidOperationException($"Не удалось десериализовать данные задачи типа `{JobType}`.");

        await ProcessAsync(jobData, ct);
    }
}
