/*
 * Tests recurring job sources on hosts with TestProcessor: interval and cron schedules,
 * runOnStartup, the single-instance leader lock, recovery after a cancellation that is not a host
 * shutdown, per-tenant generation with tenant-list polling, and the schedules shown in the admin
 * summary. Outcomes are read from admin list totals or from Probe names.
 */
using Elladex.Queue.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Time.Testing;

namespace Elladex.Queue.Tests;

public class RecurringTests
{
    /// <summary>
    /// Midnight on January 1, so during a test it fires only through runOnStartup or a clock moved
    /// to the next year.
    /// </summary>
    private const string Yearly = "0 0 1 1 *";

    /// <summary>
    /// An empty status list becomes null, which counts the type's jobs in every status.
    /// </summary>
    private static async Task<int> CountAsync(IHost host, string jobType, params QueueJobProcessingStatus[] statuses)
        => (await host.Get<IJobAdminService, JobAdminPage>(a => a.ListAsync(new(JobTypes: [jobType],
            ProcessingStatuses: statuses.Length == 0 ? null : statuses)))).Total;

    [Fact]
    public async Task IntervalSource_GeneratesAtStartAndAfterEachInterval()
    {
        using var host = await QueueTestHost.StartAsync(services: s => s.AddRecurringJobSource<TickSource>("test", TimeSpan.FromMilliseconds(200)));

        // The source generates at start and every 200 ms, so two processed jobs show that a second
        // tick happened.
        await QueueTestHost.UntilAsync(async () => await CountAsync(host, "test", QueueJobProcessingStatus.Processed) >= 2);
    }

    [Fact]
    public async Task CronSource_RunsOnStartup_UnlessItsLeaderLockIsHeldElsewhere()
    {
        using var free = await QueueTestHost.StartAsync(services: s =>
            s.AddRecurringJobSource<TickSource>("test", Yearly, runOnStartup: true, singleInstance: true));
        // With the lock free, runOnStartup yields exactly one job.
        await QueueTestHost.UntilAsync(async () => await CountAsync(free, "test", QueueJobProcessingStatus.Processed) == 1);

        using var guarded = QueueTestHost.Build(s => s
            .AddRecurringJobSource<TickSource>("test", Yearly, runOnStartup: true, singleInstance: true)
            .AddRecurringJobSource<OtherSource>("other", Yearly, runOnStartup: true));
        // Holding "recurring:test" before the start leaves the single-instance source's leader
        // lock taken, and the lease is released when the test ends.
        await using var leader = await guarded.Services.GetRequiredService<IPartitionLock>().TryAcquireAsync("recurring:test");
        await guarded.StartAsync();
        // "other" has no singleInstance, so its startup job shows that startup generation ran;
        // zero "test" jobs then means the locked source was skipped.
        await QueueTestHost.UntilAsync(async () => await CountAsync(guarded, "other") == 1);
        Assert.Equal(0, await CountAsync(guarded, "test"));
    }

    [Fact]
    public async Task Loops_KeepTheirSchedule_AfterACancellationThatIsNotTheHostStopping()
    {
        // Each source's first call per name throws OperationCanceledException while the host is
        // running. Seeing both names shows that the 200 ms loop and the per-second tenanted cron
        // loop carried on.
        using var host = await QueueTestHost.StartAsync(services: s => s
            .AddRecurringJobSource<CancelsOnceSource>("test", TimeSpan.FromMilliseconds(200))
            .AddTenantedRecurringJobSource<CancelsOnceSource>("test", "* * * * * *")
            .AddTenantListProvider((_, _) => Task.FromResult<IReadOnlyCollection<ITenantSchedulingInfo>>([new TestTenant("t1")]),
                TimeSpan.FromHours(1)));
        var probe = host.Services.GetRequiredService<Probe>();

        await QueueTestHost.UntilAsync(() => Task.FromResult(probe.Names.Contains("tick") && probe.Names.Contains("tenant:t1")));
    }

    [Fact]
    public async Task CronLoops_ReachAnOccurrenceFartherAwayThanOneTimerWaits()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero));
        using var host = await QueueTestHost.StartAsync(services: s => s
            .AddSingleton<TimeProvider>(time)
            .AddRecurringJobSource<TickSource>("test", Yearly, runOnStartup: true)
            .AddTenantedRecurringJobSource<OtherSource>("other", Yearly, runOnStartup: true)
            .AddTenantListProvider((_, _) => Task.FromResult<IReadOnlyCollection<ITenantSchedulingInfo>>([new TestTenant("t1")]),
                TimeSpan.FromHours(1)));
        async Task<bool> BothAsync(int count) => await CountAsync(host, "test") == count && await CountAsync(host, "other") == count;
        await QueueTestHost.UntilAsync(() => BothAsync(1));

        await Task.Delay(200);
        // March 1, 2026 plus 306 days is January 1, 2027 00:00 UTC, the next Yearly occurrence, so
        // each loop must produce a second job.
        time.Advance(TimeSpan.FromDays(306));
        await QueueTestHost.UntilAsync(() => BothAsync(2));
    }

    [Fact]
    public async Task TenantedSource_GeneratesPerTenant_AndForANewlyPolledTenant()
    {
        // t1 has a named zone; t2, added later, has only an offset of 10800 seconds, that is +3 h.
        ITenantSchedulingInfo[] tenants = [new TestTenant("t1", "Europe/Moscow")];
        using var host = await QueueTestHost.StartAsync(services: s => s
            .AddTenantedRecurringJobSource<TickSource>("test", Yearly, runOnStartup: true)
            .AddTenantListProvider((_, _) => Task.FromResult<IReadOnlyCollection<ITenantSchedulingInfo>>(tenants),
                TimeSpan.FromMilliseconds(100)));
        var probe = host.Services.GetRequiredService<Probe>();
        await QueueTestHost.UntilAsync(() => Task.FromResult(probe.Names.Length == 1));

        // The provider lambda reads the captured variable, so the next 100 ms poll returns both
        // tenants.
        tenants = [.. tenants, new TestTenant("t2", null, 10800)];
        await QueueTestHost.UntilAsync(() => Task.FromResult(probe.Names.Length == 2));
        await QueueTestHost.UntilAsync(async () => await CountAsync(host, "test", QueueJobProcessingStatus.Processed) == 2);
        // Exactly one job per tenant, with t2's appearing only after it was polled.
        Assert.Equal(["tenant:t1", "tenant:t2"], probe.Names);
    }

    [Fact]
    public async Task Summary_ListsEachSourceScheduleUnderItsJobType()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero));
        using var host = QueueTestHost.Build(s => s
            .AddSingleton<TimeProvider>(time)
            .AddQueueJobProcessor<TestProcessor>("cron").AddQueueJobProcessor<TestProcessor>("interval")
            .AddQueueJobProcessor<TestProcessor>("tenanted")
            .AddRecurringJobSource<TickSource>("cron", Yearly, runOnStartup: true)
            .AddRecurringJobSource<OtherSource>("interval", TimeSpan.FromMinutes(15))
            .AddTenantedRecurringJobSource<TickSource>("tenanted", "0 3 * * *"));

        var schedules = (await host.Get<IJobAdminService, IReadOnlyList<JobTypeSummary>>(a => a.GetSummaryAsync(time.GetUtcNow())))
            .ToDictionary(s => s.JobType, s => s.Schedules.Single());

        // The next Yearly run after December 14, 2026 12:00 is January 1, 2027; the interval
        // source's next run is now plus 15 minutes.
        Assert.Equal((Yearly, null, true, false, new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero)),
            (schedules["cron"].Cron, schedules["cron"].Interval, schedules["cron"].RunOnStartup, schedules["cron"].Tenanted, schedules["cron"].NextRunUtc));
        Assert.Equal((null, TimeSpan.FromMinutes(15), time.GetUtcNow().AddMinutes(15)),
            (schedules["interval"].Cron, schedules["interval"].Interval, schedules["interval"].NextRunUtc));
        Assert.Equal(("0 3 * * *", true), (schedules["tenanted"].Cron, schedules["tenanted"].Tenanted));
    }
}
