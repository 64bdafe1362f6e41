/*
 * Drives the admin service against a started in-memory host: filtered and paged listing, job
 * details, per-type summaries, retry of failed jobs and cancellation. Each test enqueues through
 * QueueTestHost, polls until the job reaches a processing status, then reads the admin view in a
 * fresh scope.
 */
using Elladex.Queue.Abstractions;
using Elladex.Queue.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Time.Testing;
using static Elladex.Queue.Abstractions.QueueJobProcessingStatus;

namespace Elladex.Queue.Tests;

public class AdminTests
{
    [Fact]
    public async Task ListAndDetails_FilterPageAndShowTheJob()
    {
        // The fake clock moves only when advanced, so the three jobs are created at exactly start,
        // start+1h and start+2h.
        var time = new FakeTimeProvider();
        using var host = await QueueTestHost.StartAsync(services: s => s.AddSingleton<TimeProvider>(time));
        var (companyA, companyB, start) = (Guid.NewGuid(), Guid.NewGuid(), time.GetUtcNow());
        var done = await host.EnqueueAsync(new TestData { Name = "ok", Key = "key-1", CompanyId = companyA });
        await host.WaitForAsync(done, Processed);
        time.Advance(TimeSpan.FromHours(1));
        var second = await host.EnqueueAsync(new TestData { CompanyId = companyB }, "other");
        time.Advance(TimeSpan.FromHours(1));
        var third = await host.EnqueueAsync(new TestData { CompanyId = companyB }, "other");
        Task<JobAdminPage> ListAsync(JobAdminQuery query) => host.Get<IJobAdminService, JobAdminPage>(a => a.ListAsync(query));
        async Task<Guid[]> IdsAsync(JobAdminQuery query) => [.. (await ListAsync(query)).Items.Select(i => i.Id)];

        // Results are expected newest first: third, created at start+2h, before second, created at
        // start+1h.
        Assert.Equal([third, second], await IdsAsync(new(JobTypes: ["other"])));
        Assert.Equal([done], await IdsAsync(new(ProcessingStatuses: [Processed])));
        Assert.Equal([third, second], await IdsAsync(new(CompanyId: companyB)));
        // The window from start+30min to start+90min holds only second, created at start+1h; done
        // at start and third at start+2h fall outside it.
        Assert.Equal([second], await IdsAsync(new(CreatedFrom: start.AddMinutes(30), CreatedTo: start.AddMinutes(90))));
        // Three jobs with a page size of 2 leave one item for page 2, the oldest, done.
        var page = await ListAsync(new(Page: 2, PageSize: 2));
        Assert.Equal((3, done), (page.Total, page.Items.Single().Id));
        // Pages are numbered from 1 and the page size must lie in 1..200, so each of these queries
        // is expected to throw.
        foreach (var query in new JobAdminQuery[] { new(Page: 0), new(PageSize: 0), new(PageSize: 201) })
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ListAsync(query));

        var details = (await host.Get<IJobAdminService, JobAdminDetails?>(a => a.GetAsync(done)))!;
        Assert.Equal(("key-1", "ref:ok"), (details.JobKey, details.ResultRef));
        Assert.Contains("\"Name\":\"ok\"", details.JobDataJson);
        Assert.Null(await host.Get<IJobAdminService, JobAdminDetails?>(a => a.GetAsync(Guid.NewGuid())));
    }

    [Fact]
    public async Task Summary_ListsStoredAndRegisteredJobTypes()
    {
        // "idle" gets a processor but never a job, so it is listed with zero counts.
        using var host = await QueueTestHost.StartAsync(services: s => s.AddQueueJobProcessor<TestProcessor>("idle"),
            options: o => o.DispatchInterval = TimeSpan.FromHours(1));
        var failed = await host.EnqueueAsync(new TestData { Name = "fail" });
        await host.EnqueueAsync(new TestData(), "other");
        await host.WaitForAsync(failed, SystemError);

        var summary = await host.Get<IJobAdminService, IReadOnlyList<JobTypeSummary>>(a => a.GetSummaryAsync(DateTimeOffset.MinValue));

        // Types come alphabetically and include both stored types and the registered-only "idle";
        // "other" has no processor in this host, so RegisteredInProcess is false.
        Assert.Equal(["idle", "other", "test"], summary.Select(s => s.JobType));
        Assert.Equal([true, false, true], summary.Select(s => s.RegisteredInProcess));
        Assert.Equal([0, 1, 1], summary.Select(s => s.CountsByStatus.Values.Sum()));
        // summary[1] is "other", whose unprocessed job stays in Enqueue; summary[2] is "test",
        // whose LastError is TestProcessor's message "boom".
        Assert.Equal((1, 1, "boom"), (summary[1].CountsByStatus[Enqueue], summary[2].CountsByStatus[SystemError], summary[2].LastError));
    }

    [Fact]
    public async Task Retry_RequeuesAFailedJobOnly()
    {
        // With one attempt allowed, the first "flaky" run goes straight to AttemptLimitExceeded;
        // TestProcessor lets the second run succeed, so the admin retry ends in Processed.
        using var host = await QueueTestHost.StartAsync(o => o.MaxAttempts = 1);
        Task<JobRetryResult> RetryAsync(Guid id) => host.Get<IJobAdminService, JobRetryResult>(a => a.RetryAsync(id));
        var id = await host.EnqueueAsync(new TestData { Name = "flaky" });
        await host.WaitForAsync(id, AttemptLimitExceeded);

        Assert.Equal(JobRetryResult.Requeued, await RetryAsync(id));
        var item = await host.WaitForAsync(id, Processed);
        // ExecuteCounter reads 1 after the retry, so the test expects a retry to restart the
        // attempt count.
        Assert.Equal((JobStatus.Succeeded, 1), (item.Status, item.ExecuteCounter));
        Assert.Equal(JobRetryResult.NotRetryable, await RetryAsync(id));
        Assert.Equal(JobRetryResult.NotFound, await RetryAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Cancel_WithTheDefaultNoOpStatusStore_Throws()
    {
        // The host is only built, not started; with NullJobStatusStore in place of the in-memory
        // store, CancelAsync is expected to throw InvalidOperationException even for an unknown
        // id.
        using var host = QueueTestHost.Build(s => s.Replace(ServiceDescriptor.Singleton<IJobStatusStore, NullJobStatusStore>()));

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IJobAdminService, bool>(a => a.CancelAsync(Guid.NewGuid())));
    }
}
