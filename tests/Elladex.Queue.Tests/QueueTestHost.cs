/*
 * Shared fixtures for the tests. TestData and TestProcessor give jobs behaviour chosen by name,
 * and Probe records what the processors saw. The recurring sources produce TestData. QueueTestHost
 * builds hosts the way an application does, with 50 ms timings and the in-memory stores. Tests
 * resolve services through Get in a fresh async scope, enqueue with EnqueueAsync and poll with
 * WaitForAsync or UntilAsync, which fail after ten seconds.
 */
using Elladex.Queue.Abstractions;
using Elladex.Queue.InMemory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elladex.Queue.Tests;

/// <summary>Данные тестовой задачи с владельцем.</summary>
public sealed class TestData : BaseJobData, IJobOwnership
{
    public string Name { get; set; } = "";
    public string? Key { get; set; }
    public string? Partition { get; set; }
    public Guid? CompanyId { get; set; }
    public Guid? OwnerUserId { get; set; }
    /// <summary>
    /// JobKey and PartitionKey come straight from Key and Partition; with a null Key the publisher
    /// stores the job's id as its key.
    /// </summary>
    public override string? JobKey => Key;
    public override string? PartitionKey => Partition;
}

/// <summary>Что видели тестовые обработчики: запуски по имени и наибольшее число одновременных запусков.</summary>
public sealed class Probe
{
    /// <summary>
    /// Number of RunAsync calls in progress, changed only with Interlocked.
    /// </summary>
    private int _running;
    public readonly List<string> Started = [];
    public int MaxConcurrent;
    /// <summary>
    /// A test completes it to let "block" jobs finish; SetResult throws if it is called a second
    /// time.
    /// </summary>
    public readonly TaskCompletionSource Gate = new();
    /// <summary>
    /// Names whose first generation CancelsOnceSource has already failed; the set is used under its
    /// own lock.
    /// </summary>
    public readonly HashSet<string> Cancelled = [];

    public string[] Names
    {
        // Returns a copy taken under the lock, so callers can enumerate it while processors keep
        // adding names.
        get { lock (Started) return [.. Started]; }
    }

    public async Task RunAsync(string name, Func<Task> work)
    {
        lock (Started) Started.Add(name);
        var running = Interlocked.Increment(ref _running);
        // Updating the peak under the lock stops a run that read 1 from overwriting a concurrent
        // run's 2 after the fact.
        lock (Started) MaxConcurrent = Math.Max(MaxConcurrent, running);
        try { await work(); }
        finally { Interlocked.Decrement(ref _running); }
    }
}

/// <summary>Тестовый обработчик: поведение задаётся именем в данных задачи.</summary>
public sealed class TestProcessor(IJobStatusReporter reporter, Probe probe, ILogger<TestProcessor> logger)
    : BaseJobProcessor<TestData>(logger)
{
    public override string JobType => "test";

    /// <summary>
    /// Reports stage "working" at 50 first, then acts by name. "fail", "partial" and the first
    /// "flaky" throw, "slow" waits 500 ms and "block" waits on Gate, both honouring ct. Any other
    /// name succeeds at once.
    /// </summary>
    public override Task ProcessAsync(TestData jobData, CancellationToken ct = default) => probe.RunAsync(jobData.Name, async () =>
    {
        await reporter.ReportStageAsync("working", 50, ct);
        switch (jobData.Name)
        {
            case "fail": throw new InvalidOperationException("boom");
            // RunAsync records the start before work runs, so the count is 1 on the first "flaky"
            // run, and the second run falls through to success.
            case "flaky" when probe.Names.Count(n => n == "flaky") == 1: throw new InvalidOperationException("once");
            case "partial": throw new PartiallyProcessedException();
            case "slow": await Task.Delay(500, ct); break;
            case "block": await probe.Gate.Task.WaitAsync(ct); break;
        }

        // Reached only on success; the reference is "ref:" plus the name, for example "ref:ok".
        await reporter.SetResultRefAsync("ref:" + jobData.Name, ct);
    });
}

public sealed record TestTenant(string PartitionKey, string? TimeZoneId = null, int? TimeZoneOffsetSeconds = null)
    : ITenantSchedulingInfo;

/// <summary>Тестовый источник повторяющихся задач: одна задача на тик или на тенанта.</summary>
public class TickSource : IRecurringJobSource, ITenantedRecurringJobSource
{
    public virtual string JobType => "test";

    public Task<IReadOnlyCollection<IJobData>> GenerateAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyCollection<IJobData>>([new TestData { Name = "tick" }]);

    public Task<IReadOnlyCollection<IJobData>> GenerateForTenantAsync(ITenantSchedulingInfo tenant, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyCollection<IJobData>>([new TestData { Name = "tenant:" + tenant.PartitionKey }]);
}

/// <summary>
/// The same generation under job type "other", so one host can schedule two sources.
/// </summary>
public sealed class OtherSource : TickSource
{
    public override string JobType => "other";
}

/// <summary>Источник, чей первый вызов на каждое имя бросает отмену не от остановки хоста (как внутренний таймаут).</summary>
public sealed class CancelsOnceSource(Probe probe) : IRecurringJobSource, ITenantedRecurringJobSource
{
    public string JobType => "test";

    public Task<IReadOnlyCollection<IJobData>> GenerateAsync(CancellationToken ct = default) => GenerateOnceCancelledAsync("tick");

    public Task<IReadOnlyCollection<IJobData>> GenerateForTenantAsync(ITenantSchedulingInfo tenant, CancellationToken ct = default)
        => GenerateOnceCancelledAsync("tenant:" + tenant.PartitionKey);

    /// <summary>
    /// The first call for each name records it and throws, and later calls return the job. The lock
    /// keeps the tick and tenant loops from racing on the set.
    /// </summary>
    private Task<IReadOnlyCollection<IJobData>> GenerateOnceCancelledAsync(string name)
    {
        lock (probe.Cancelled)
            if (probe.Cancelled.Add(name)) throw new OperationCanceledException("timeout");
        return Task.FromResult<IReadOnlyCollection<IJobData>>([new TestData { Name = name }]);
    }
}

/// <summary>Хост, собранный так, как его собирает пользователь библиотеки.</summary>
internal static class QueueTestHost
{
    public static IHost Build(Action<IServiceCollection>? services = null, Action<QueueOptions>? options = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddElladexQueue(o =>
        {
            // The caller's options run after these 50 ms defaults and may override them.
            o.DispatchInterval = o.RequeueDelay = o.CancellationPollInterval = TimeSpan.FromMilliseconds(50);
            options?.Invoke(o);
        });
        builder.Services.AddElladexQueueInMemory();
        builder.Services.AddSingleton<Probe>();
        // Test registrations come last, so they override the library and in-memory ones for
        // single-service resolution.
        services?.Invoke(builder.Services);
        return builder.Build();
    }

    public static async Task<T> Get<TService, T>(this IHost host, Func<TService, Task<T>> action) where TService : notnull
    {
        // Each call gets its own scope, which is disposed once the action's task completes.
        await using var scope = host.Services.CreateAsyncScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>Запущенный хост с <see cref="TestProcessor" /> для типа "test".</summary>
    public static async Task<IHost> StartAsync(Action<JobTypeOptions>? jobType = null,
        Action<IServiceCollection>? services = null, Action<QueueOptions>? options = null)
    {
        var host = Build(s =>
        {
            s.AddQueueJobProcessor<TestProcessor>("test", jobType);
            services?.Invoke(s);
        }, options);
        await host.StartAsync();
        return host;
    }

    public static async Task<Guid> EnqueueAsync(this IHost host, TestData data, string jobType = "test")
        => (await host.Get<IQueuePublisher, Guid?>(p => p.EnqueueAsync(jobType, data)))!.Value;

    public static async Task<JobAdminItem> ItemAsync(this IHost host, Guid id)
        => (await host.Get<IJobAdminService, JobAdminDetails?>(a => a.GetAsync(id)))!.Item;

    /// <summary>Ждёт условия не дольше 10 секунд.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A condition that is already true returns without waiting; after ten seconds Task.Delay
        // throws OperationCanceledException and fails the test instead of hanging.
        while (!await condition())
            await Task.Delay(20, timeout.Token);
    }

    public static async Task<JobAdminItem> WaitForAsync(this IHost host, Guid id, params QueueJobProcessingStatus[] statuses)
    {
        await UntilAsync(async () =>
        {
            var status = (await host.ItemAsync(id)).ProcessingStatus;
            return statuses.Contains(status);
        });
        // Returns a fresh read of the item for the caller's assertions.
        return await host.ItemAsync(id);
    }
}
