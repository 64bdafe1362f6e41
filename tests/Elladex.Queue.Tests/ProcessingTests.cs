/*
 * Runs TestProcessor jobs through a started in-memory host and checks the processing lifecycle:
 * success and partial success, error classification, retries up to MaxAttempts, partition
 * conflicts, tenant and admin cancellation, and status visibility by company and owner. Probe is a
 * singleton shared with TestProcessor. It records which job names started and the peak
 * concurrency, and its Gate keeps "block" jobs running until a test releases it or cancels the
 * job.
 */
using System.Reflection;
using Elladex.Queue.Abstractions;
using Elladex.Queue.InMemory;
using Microsoft.Extensions.DependencyInjection;
using static Elladex.Queue.Abstractions.QueueJobProcessingStatus;

namespace Elladex.Queue.Tests;

public class ProcessingTests
{
    /// <summary>
    /// Classifies every exception as BusinessError; it is registered only in the classified pass of
    /// the failure test.
    /// </summary>
    private sealed class BusinessClassifier : IQueueErrorClassifier
    {
        public QueueJobProcessingStatus Classify(Exception exception) => BusinessError;
    }

    [Fact]
    public async Task Job_IsProcessedOnceWithWhatItReported_OrPartially()
    {
        using var host = await QueueTestHost.StartAsync();

        var id = await host.EnqueueAsync(new TestData { Name = "ok" });
        var partial = await host.EnqueueAsync(new TestData { Name = "partial" });

        var item = await host.WaitForAsync(id, Processed);
        // Stage and progress are the values TestProcessor reported before finishing; an
        // ExecuteCounter of 1 means a single run.
        Assert.Equal((JobStatus.Succeeded, "working", 50, 1), (item.Status, item.Stage, item.Progress, item.ExecuteCounter));
        Assert.Equal("ref:ok", (await host.Get<IJobAdminService, JobAdminDetails?>(a => a.GetAsync(id)))!.ResultRef);
        // PartiallyProcessedException still yields JobStatus.Succeeded; only the processing status
        // differs.
        Assert.Equal(JobStatus.Succeeded, (await host.WaitForAsync(partial, PartiallyProcessed)).Status);
        // The test expects jobs to start in enqueue order.
        Assert.Equal(["ok", "partial"], host.Services.GetRequiredService<Probe>().Started);
    }

    [Fact]
    public async Task Failure_IsBusinessErrorWhenClassifiedSo_ElseSystemError()
    {
        // The same scenario runs twice: with BusinessClassifier the "fail" job ends as
        // BusinessError, without it as SystemError.
        foreach (var (classified, expected) in new[] { (true, BusinessError), (false, SystemError) })
        {
            // Each pass builds its own host and disposes it at the end of the loop body, so no
            // jobs or Probe records carry over.
            using var host = await QueueTestHost.StartAsync(services: s =>
            {
                if (classified) s.AddSingleton<IQueueErrorClassifier, BusinessClassifier>();
            }, options: o => o.DispatchInterval = TimeSpan.FromHours(1));

            var id = await host.EnqueueAsync(new TestData { Name = "fail" });

            var item = await host.WaitForAsync(id, expected);
            var status = await host.Get<IJobStatusStore, JobStatusSnapshot?>(s => s.GetAsync(id));
            // Whatever the classification, the admin item and the tenant status snapshot both
            // carry the exception message "boom", and the snapshot is Failed.
            Assert.Equal(("boom", JobStatus.Failed, "boom"), (item.ErrorMessage, status!.Value.Status, status.Value.ErrorMessage));
        }
    }

    [Fact]
    public async Task SystemError_IsRetriedUntilMaxAttempts()
    {
        // With MaxAttempts 2 the SystemError is retried once: the job starts twice and then stops
        // at AttemptLimitExceeded with ExecuteCounter 2.
        using var host = await QueueTestHost.StartAsync(o => o.MaxAttempts = 2);

        var id = await host.EnqueueAsync(new TestData { Name = "fail" });

        var item = await host.WaitForAsync(id, AttemptLimitExceeded);
        Assert.Equal((2, JobStatus.Failed), (item.ExecuteCounter, item.Status));
        Assert.Equal(["fail", "fail"], host.Services.GetRequiredService<Probe>().Started);
    }

    [Fact]
    public async Task BusyPartition_SkipsOrRequeuesPerPolicy()
    {
        foreach (var policy in new[] { PartitionConflictPolicy.Skip, PartitionConflictPolicy.Requeue })
        {
            // Two parallel slots mean only the shared partition "p" can keep the two jobs from
            // overlapping.
            using var host = await QueueTestHost.StartAsync(o => (o.MaxParallelism, o.PartitionConflictPolicy) = (2, policy));

            // Both 500 ms "slow" jobs are published in one call under partition "p".
            var jobs = await host.Get<IQueuePublisher, IReadOnlyCollection<NewQueueJob>>(p => p.EnqueueRangeAsync("test",
                [new TestData { Name = "slow", Partition = "p" }, new TestData { Name = "slow", Partition = "p" }]));

            var items = new List<JobAdminItem>();
            foreach (var job in jobs)
                items.Add(await host.WaitForAsync(job.Id, Processed, Skipped));
            // Sorting makes the comparison independent of which job ran first.
            var ended = items.Select(i => (i.ProcessingStatus, i.Status)).Order();
            // Skip ends the losing job as Skipped with JobStatus.Cancelled; Requeue puts it back,
            // so both jobs end Processed.
            Assert.Equal(policy == PartitionConflictPolicy.Skip
                ? [(Processed, JobStatus.Succeeded), (Skipped, JobStatus.Cancelled)]
                : [(Processed, JobStatus.Succeeded), (Processed, JobStatus.Succeeded)], ended);
            // A peak of 1 shows that the two jobs never ran at the same time under either policy.
            Assert.Equal(1, host.Services.GetRequiredService<Probe>().MaxConcurrent);
        }
    }

    [Fact]
    public async Task TenantAndAdminCancellation_StopQueuedAndRunningJobsOnly()
    {
        using var host = await QueueTestHost.StartAsync();
        var company = Guid.NewGuid();
        Task<bool> CancelAsync(Guid id, Guid companyId)
            => host.Get<IJobCancellationService, bool>(c => c.RequestCancellationAsync(id, companyId));

        // The gate is never released here, so this job keeps running until it is cancelled.
        var running = await host.EnqueueAsync(new TestData { Name = "block", CompanyId = company });
        var queued = await host.EnqueueAsync(new TestData { Name = "queued", CompanyId = company });
        var queuedForAdmin = await host.EnqueueAsync(new TestData { Name = "queued" });
        await host.WaitForAsync(running, Processing);

        // A company id other than the job's is refused and leaves the job untouched.
        Assert.False(await CancelAsync(running, Guid.NewGuid()));
        Assert.True(await CancelAsync(queued, company));
        Assert.True(await host.Get<IJobAdminService, bool>(a => a.CancelAsync(queuedForAdmin)));
        // The cancelled queued jobs go straight to Skipped, and the final Started list shows that
        // neither of them ever ran.
        Assert.Equal(Skipped, (await host.ItemAsync(queued)).ProcessingStatus);
        Assert.Equal(Skipped, (await host.ItemAsync(queuedForAdmin)).ProcessingStatus);
        Assert.Equal(JobStatus.Running, (await host.ItemAsync(running)).Status);
        Assert.True(await CancelAsync(running, company));
        // Cancellation for the right company reaches the gate wait through its token, and the job
        // ends Interrupted with JobStatus.Cancelled.
        Assert.Equal(JobStatus.Cancelled, (await host.WaitForAsync(running, Interrupted)).Status);

        var after = await host.EnqueueAsync(new TestData { Name = "after", CompanyId = company });
        await host.WaitForAsync(after, Processed);
        // A finished job can no longer be cancelled.
        Assert.False(await CancelAsync(after, company));
        Assert.Equal(["block", "after"], host.Services.GetRequiredService<Probe>().Started);
    }

    /// <summary>Хранилище статусов, чьё первое чтение статуса падает, как при короткой недоступности БД.</summary>
    public class FirstStatusReadFails : DispatchProxy
    {
        /// <summary>
        /// The real store that calls are forwarded to. It is assigned right after
        /// DispatchProxy.Create, because the proxy is created without arguments.
        /// </summary>
        public object Store = null!;
        private int _reads;

        /// <summary>
        /// Only the first GetAsync call fails, as a faulted TimeoutException task rather than a
        /// throw, and the Interlocked counter keeps that so under concurrent callers. Every other
        /// call, of any method, is forwarded to Store by reflection.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
            => method!.Name == nameof(IJobStatusStore.GetAsync) && Interlocked.Increment(ref _reads) == 1
                ? Task.FromException<JobStatusSnapshot?>(new TimeoutException())
                : method.Invoke(Store, args);
    }

    [Fact]
    public async Task RunningJob_IsStillCancelled_AfterAFailedStatusRead()
    {
        // This registration comes after AddElladexQueueInMemory's, so IJobStatusStore resolves to
        // the proxy wrapping the in-memory provider.
        using var host = await QueueTestHost.StartAsync(services: s => s.AddSingleton(sp =>
        {
            var store = DispatchProxy.Create<IJobStatusStore, FirstStatusReadFails>();
            ((FirstStatusReadFails)(object)store).Store = sp.GetRequiredService<InMemoryQueueProvider>();
            return store;
        }));

        var id = await host.EnqueueAsync(new TestData { Name = "block" });
        await host.WaitForAsync(id, Processing);
        // The pause spans several of the 50 ms cancellation poll intervals set in
        // QueueTestHost.Build; the cancel that follows must still interrupt the job.
        await Task.Delay(200);

        Assert.True(await host.Get<IJobAdminService, bool>(a => a.CancelAsync(id)));
        Assert.Equal(JobStatus.Cancelled, (await host.WaitForAsync(id, Interrupted)).Status);
    }

    [Fact]
    public async Task TenantStatus_IsShownToItsCompanyAndOwnerWhileRunningAndAfter()
    {
        using var host = await QueueTestHost.StartAsync();
        var (company, owner) = (Guid.NewGuid(), Guid.NewGuid());
        Task<JobStatusSnapshot?> GetAsync(Guid id, Guid companyId, Guid? userId = null)
            => host.Get<IJobStatusQueryService, JobStatusSnapshot?>(q => q.GetForTenantAsync(id, companyId, userId));

        var owned = await host.EnqueueAsync(new TestData { Name = "block", CompanyId = company, OwnerUserId = owner });
        // Polls until the stage "working" has been reported; the gate stays closed, so the job is
        // still Running.
        await QueueTestHost.UntilAsync(async () => (await GetAsync(owned, company))?.Stage == "working");
        var running = (await GetAsync(owned, company, owner))!.Value;
        Assert.Equal((JobStatus.Running, 50), (running.Status, running.Progress));
        // Another company gets null, and so does the right company with a user other than the
        // owner.
        Assert.Null(await GetAsync(owned, Guid.NewGuid()));
        Assert.Null(await GetAsync(owned, company, Guid.NewGuid()));

        // Releasing the gate lets the blocked job finish normally.
        host.Services.GetRequiredService<Probe>().Gate.SetResult();
        await host.WaitForAsync(owned, Processed);
        var done = (await GetAsync(owned, company))!.Value;
        // The stage and progress reported while the job ran persist after success, next to the
        // result reference "ref:block".
        Assert.Equal((JobStatus.Succeeded, "working", 50, "ref:block"), (done.Status, done.Stage, done.Progress, done.ResultRef));

        var unowned = await host.EnqueueAsync(new TestData { Name = "ok", CompanyId = company });
        // With no OwnerUserId set, any user of the company sees the status, even before the job is
        // processed.
        Assert.NotNull(await GetAsync(unowned, company, Guid.NewGuid()));
    }
}
