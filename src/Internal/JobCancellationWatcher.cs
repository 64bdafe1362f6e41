using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
/// Следит за строкой статуса задачи и отменяет свой <see cref="Token"/>,
/// когда статус задачи становится «отменена».
/// </summary>
internal sealed class JobCancellationWatcher : IDisposable
{
    private readonly CancellationTokenSource _cancelledSignal = new();
    private readonly CancellationTokenSource _stop = new();

    public JobCancellationWatcher(IJobStatusStore statusStore, Guid jobId, TimeSpan pollInterval)
    {
        // Polling starts here without being awaited. The first status read happens only after one
        // full poll interval.
        _ = PollAsync(statusStore, jobId, pollInterval);
    }

    public CancellationToken Token => _cancelledSignal.Token;

    private async Task PollAsync(IJobStatusStore statusStore, Guid jobId, TimeSpan pollInterval)
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(pollInterval, _stop.Token).ConfigureAwait(false);
                JobStatusSnapshot? snapshot;
                try
                {
                    snapshot = await statusStore.GetAsync(jobId, _stop.Token).ConfigureAwait(false);
                }
                catch (Exception) when (!_stop.IsCancellationRequested)
                {
                    // Сбой одного чтения не останавливает опрос: следующее чтение — через pollInterval.
                    continue;
                }

                if (snapshot?.Status == JobStatus.Cancelled)
                {
                    _cancelledSignal.Cancel();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Ошибка чтения статуса (временная недоступность БД) не должна валить задачу.
        }
    }

    public void Dispose()
    {
        // The loop is stopped before the sources it uses are disposed.
        _stop.Cancel();
        _stop.Dispose();
        _cancelledSignal.Dispose();
    }
}
