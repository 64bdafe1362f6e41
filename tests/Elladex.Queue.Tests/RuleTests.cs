/*
 * Unit tests for rules that need no host: BaseJobProcessor turning JSON into typed data,
 * TenantTimeZoneResolver choosing a zone, and RecurringJobRetry retrying only transient failures
 * on a fake clock.
 */
using Elladex.Queue.Abstractions;
using Elladex.Queue.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace Elladex.Queue.Tests;

public class RuleTests
{
    public sealed class NameData : BaseJobData
    {
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Records every name it receives, so the test sees what deserialization produced.
    /// </summary>
    private sealed class RecordingProcessor() : BaseJobProcessor<NameData>(NullLogger.Instance)
    {
        public readonly List<string> Seen = [];
        public override string JobType => "names";

        public override Task ProcessAsync(NameData jobData, CancellationToken ct = default)
        {
            Seen.Add(jobData.Name);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task BaseJobProcessor_ReachesProcessTypedAndRejectsNullLiteral()
    {
        var processor = new RecordingProcessor();

        await processor.ProcessByJobDataAsync("""{"Name":"Alice"}""");
        // The JSON literal null gives no object and is rejected with InvalidOperationException, so
        // Seen holds only "Alice".
        await Assert.ThrowsAsync<InvalidOperationException>(() => processor.ProcessByJobDataAsync("null"));

        Assert.Equal(["Alice"], processor.Seen);
    }

    [Fact]
    public void TenantTimeZoneResolver_NamedZoneThenOffsetFallback()
    {
        Assert.Equal("America/New_York", TenantTimeZoneResolver.Resolve(new TestTenant("t", "America/New_York", null)).Id);

        // An unknown zone id falls back to the offset: -18000 seconds is -5 h, shown as
        // "UTC-05:00". With neither a zone nor an offset, the result is TimeZoneInfo.Utc itself.
        var offset = TenantTimeZoneResolver.Resolve(new TestTenant("t", "No/Such_Zone", -18000));
        Assert.Equal(TimeSpan.FromHours(-5), offset.BaseUtcOffset);
        Assert.Equal("UTC-05:00", offset.DisplayName);
        Assert.Same(TimeZoneInfo.Utc, TenantTimeZoneResolver.Resolve(new TestTenant("t", null, null)));
    }

    [Fact]
    public async Task RecurringJobRetry_RetriesTransientAndRethrowsOtherAtOnce()
    {
        var time = new FakeTimeProvider();
        var calls = 0;
        // The first call throws TimeoutException, and the retry waits on the fake clock, so the
        // second call comes only after the clock is advanced; 5 seconds is enough.
        var retried = RecurringJobRetry.ExecuteAsync(() => ++calls == 1 ? throw new TimeoutException() : Task.CompletedTask,
            time, NullLogger.Instance, CancellationToken.None);
        Assert.Equal(1, calls);
        time.Advance(TimeSpan.FromSeconds(5));
        await retried;
        Assert.Equal(2, calls);

        calls = 0;
        // A non-transient exception is rethrown after a single call, without any wait.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RecurringJobRetry.ExecuteAsync(
            () => { calls++; throw new InvalidOperationException(); }, time, NullLogger.Instance, CancellationToken.None));
        Assert.Equal(1, calls);
    }
}
