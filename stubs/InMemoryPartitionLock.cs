// In-memory stand-in for the database provider's advisory partition lock; not the real provider.
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.InMemory;

/// <summary>Лок партиции в памяти процесса (заменяет advisory-lock провайдера БД).</summary>
public sealed class InMemoryPartitionLock : IPartitionLock
{
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);

    public Task<IAsyncDisposable?> TryAcquireAsync(string partitionKey, CancellationToken ct = default)
    {
        lock (_held)
        {
            return Task.FromResult<IAsyncDisposable?>(_held.Add(partitionKey) ? new Handle(this, partitionKey) : null);
        }
    }

    private sealed class Handle(InMemoryPartitionLock owner, string key) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                lock (owner._held)
                {
                    owner._held.Remove(key);
                }
            }

            return ValueTask.CompletedTask;
        }
    }
}
