/*
 * Builds a host with the queue, in-memory storage and a greeting processor, then enqueues one
 * greeting job per command-line argument. It then polls the admin service until those jobs leave
 * Enqueue and Processing or 30 seconds pass, and prints each job's state with its result reference
 * or error. The ids list links the two phases: it selects this run's jobs from the admin listing
 * and fixes the output order to the order of the arguments. Each phase resolves its services from
 * its own async scope.
 */
using Elladex.Queue;
using Elladex.Queue.Abstractions;
using Elladex.Queue.InMemory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Хост с очередью; провайдер БД заменён хранилищем в памяти (stubs/).
var builder = Host.CreateApplicationBuilder();
builder.Services.AddElladexQueue();
builder.Services.AddElladexQueueInMemory();
builder.Services.AddQueueJobProcessor<GreetingProcessor>(GreetingProcessor.Type);
using var host = builder.Build();
await host.StartAsync();

// По задаче на каждый аргумент командной строки.
var ids = new List<Guid>();
await using (var scope = host.Services.CreateAsyncScope())
{
    var publisher = scope.ServiceProvider.GetRequiredService<IQueuePublisher>();
    // The null-forgiving .Value assumes an id came back; EnqueueAsync returns null when the data
    // carries a JobKey that already exists, and .Value would then throw.
    foreach (var name in args)
        ids.Add((await publisher.EnqueueAsync(GreetingProcessor.Type, new GreetingData { Name = name }))!.Value);
}

// Ждём, пока все задачи выйдут из Enqueue и Processing, но не дольше 30 секунд.
var deadline = DateTime.UtcNow.AddSeconds(30);
// With no arguments ids is empty, so items is empty, nothing is printed and the loop breaks on its
// first pass.
while (true)
{
    await using var scope = host.Services.CreateAsyncScope();
    var admin = scope.ServiceProvider.GetRequiredService<IJobAdminService>();
    // Only the first page of up to 200 newest greeting jobs is read; the Where keeps this run's
    // ids and the OrderBy by list index restores argument order.
    var items = (await admin.ListAsync(new JobAdminQuery(JobTypes: [GreetingProcessor.Type], PageSize: 200))).Items
        .Where(item => ids.Contains(item.Id))
        .OrderBy(item => ids.IndexOf(item.Id))
        .ToList();
    // The loop waits only while the deadline has not passed; after it, jobs are printed in
    // whatever state they have reached.
    if (DateTime.UtcNow < deadline
        && items.Any(item => item.ProcessingStatus is QueueJobProcessingStatus.Enqueue or QueueJobProcessingStatus.Processing))
    {
        await Task.Delay(100);
        continue;
    }

    foreach (var item in items)
    {
        // A null ResultRef, from missing details or a job that set no result, prints the error
        // instead; for the argument "Ann" the line ends with result=greeting:Ann.
        var resultRef = (await admin.GetAsync(item.Id))?.ResultRef;
        Console.WriteLine($"{item.Id} {item.ProcessingStatus} {item.Status} stage={item.Stage} {(resultRef is null ? "error=" + item.ErrorMessage : "result=" + resultRef)}");
    }

    break;
}

await host.StopAsync();

internal sealed class GreetingData : BaseJobData
{
    public string Name { get; set; } = "";
}

/// <summary>Приветствие: стадия и ссылка на результат из имени; пустое имя — ошибка.</summary>
internal sealed class GreetingProcessor(IJobStatusReporter reporter, ILogger<GreetingProcessor> logger)
    : BaseJobProcessor<GreetingData>(logger)
{
    /// <summary>
    /// One constant keys the registration, the enqueue calls, the admin filter and JobType, so they
    /// all refer to the same job type.
    /// </summary>
    public const string Type = "greeting";

    public override string JobType => Type;

    public override async Task ProcessAsync(GreetingData jobData, CancellationToken ct = default)
    {
        // The stage is reported before the name check, so a job with an empty name still shows
        // stage "greeting" with progress 100 and then fails.
        await reporter.ReportStageAsync("greeting", 100, ct);
        if (string.IsNullOrEmpty(jobData.Name))
            throw new ArgumentException("Имя не задано.");

        // For example, the name "Ann" yields the result reference "greeting:Ann".
        await reporter.SetResultRefAsync("greeting:" + jobData.Name, ct);
    }
}
