/*
 * Checks IQueuePublisher on a built but unstarted host, so nothing consumes the queue and a test
 * can read queue items by hand. A single enqueue writes job data, status and a queue item. A
 * repeated job key is refused, batch enqueue drops duplicates, and idempotent enqueue reuses the
 * active job of a partition.
 */
using Elladex.Queue.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.Queue.Tests;

public class PublisherTests
{
    private const string JobType = "names";

    [Fact]
    public async Task Enqueue_StoresJobStatusAndItem_AndRefusesRepeatedJobKey()
    {
        using var host = QueueTestHost.Build();
        var owner = new TestData { Name = "Alice", Key = "k1", Partition = "p1", CompanyId = Guid.NewGuid(), OwnerUserId = Guid.NewGuid() };

        var id = await host.Get<IQueuePublisher, Guid?>(p => p.EnqueueAsync(JobType, owner));
        // The JobKey "k1" repeats the first job's key, so null comes back instead of an id.
        var repeated = await host.Get<IQueuePublisher, Guid?>(p => p.EnqueueAsync(JobType, new TestData { Key = "k1" }));

        Assert.NotNull(id);
        Assert.Null(repeated);
        var job = await host.Get<IQueueJobStore, QueueJobState>(s => s.GetAsync(id.Value));
        Assert.Contains("\"Name\":\"Alice\"", job.JobDataJson);
        var status = (await host.Get<IJobStatusStore, JobStatusSnapshot?>(s => s.GetAsync(id.Value)))!.Value;
        Assert.Equal((JobStatus.Queued, owner.CompanyId, owner.OwnerUserId), (status.Status, status.CompanyId, status.OwnerUserId));
        var item = await host.Services.GetRequiredService<IQueueStore>().ReadAsync(JobType);
        // The queue item carries the partition key taken from TestData.Partition.
        Assert.Equal(new QueueItem(id.Value, JobType, "p1"), item);
    }

    [Fact]
    public async Task EnqueueRange_LeavesOutExistingAndRepeatedKeys()
    {
        using var host = QueueTestHost.Build();
        var existing = await host.Get<IQueuePublisher, Guid?>(p => p.EnqueueAsync(JobType, new TestData { Key = "old" }));
        var queue = host.Services.GetRequiredService<IQueueStore>();
        // Consumes the existing job's queue item so that the later reads return only the batch's
        // items.
        await queue.ReadAsync(JobType);

        var created = await host.Get<IQueuePublisher, IReadOnlyCollection<NewQueueJob>>(p => p.EnqueueRangeAsync(JobType,
            [new TestData { Key = "old" }, new TestData { Key = "new" }, new TestData { Key = "new" }, new TestData()]));

        Assert.Equal(2, created.Count);
        Assert.Contains(created, job => job.JobKey == "new");
        Assert.Contains(created, job => job.JobKey == job.Id.ToString());
        foreach (var job in created)
            Assert.Equal(job.Id, (await queue.ReadAsync(JobType)).JobId);
        var page = await host.Get<IJobAdminService, JobAdminPage>(a => a.ListAsync(new JobAdminQuery()));
        // Three stored jobs: the earlier "old" job plus the two new ones.
        Assert.Equal(3, page.Total);
    }

    [Fact]
    public async Task EnqueueIdempotent_ReturnsActiveJobOfPartitionUntilItIsDone()
    {
        using var host = QueueTestHost.Build();
        var data = new TestData { Partition = "tenant-1" };

        var first = await host.Get<IQueuePublisher, Guid>(p => p.EnqueueIdempotentAsync(JobType, data));
        var second = await host.Get<IQueuePublisher, Guid>(p => p.EnqueueIdempotentAsync(JobType, data));
        // Marking the first job succeeded ends it, so the next idempotent call creates a fresh
        // job.
        await host.Services.GetRequiredService<IJobStatusStore>().SetSucceededAsync(first);
        var third = await host.Get<IQueuePublisher, Guid>(p => p.EnqueueIdempotentAsync(JobType, data));

        Assert.Equal(first, second);
        Assert.NotEqual(first, third);
    }
}
