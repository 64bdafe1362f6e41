/*
 * Keeps an in-memory tenant list fresh. A hosted loop fetches the list at start and then on every
 * poll interval, each time in its own async service scope. Changed handlers are awaited when a
 * later poll returns a different set. Before the first successful fetch, GetTenantsAsync fetches
 * on demand.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
/// Провайдер списка тенантов, обновляемый фоновым опросом. При ошибках опроса
/// отдаёт последний успешно полученный снимок; до первого успешного опроса
/// снимок пуст.
/// </summary>
internal sealed class PollingTenantListProvider
    : BackgroundService, ITenantListProvider
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Func<IServiceProvider, CancellationToken, Task<IReadOnlyCollection<ITenantSchedulingInfo>>> _fetch;
    private readonly TenantListProviderRegistration _registration;
    private readonly ILogger<PollingTenantListProvider> _logger;

    /// <summary>
    /// The snapshot is replaced whole on each successful fetch and never mutated, so readers on
    /// other threads see either the old or the new collection.
    /// </summary>
    private volatile IReadOnlyCollection<ITenantSchedulingInfo> _snapshot =
        Array.Empty<ITenantSchedulingInfo>();
    private volatile bool _initialized;

    public PollingTenantListProvider(
        IServiceScopeFactory scopeFactory,
        Func<IServiceProvider, CancellationToken, Task<IReadOnlyCollection<ITenantSchedulingInfo>>> fetch,
        TenantListProviderRegistration registration,
        ILogger<PollingTenantListProvider> logger)
    {
        _scopeFactory = scopeFactory;
        _fetch = fetch;
        _registration = registration;
        _logger = logger;
    }

    public event Func<CancellationToken, Task>? Changed;

    public async Task<IReadOnlyCollection<ITenantSchedulingInfo>> GetTenantsAsync(CancellationToken ct = default)
    {
        // An on-demand fetch does not raise Changed. If it fails, the empty snapshot is returned,
        // and the next call tries again.
        if (!_initialized)
            await PollOnceAsync(raiseChanged: false, ct);
        return _snapshot;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // первый опрос выполняется сразу при запуске
        await PollOnceAsync(raiseChanged: false, ct);

        using var timer = new PeriodicTimer(_registration.PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                await PollOnceAsync(raiseChanged: true, ct);
        }
        catch (OperationCanceledException)
        {
            // штатная остановка хоста
        }
    }

    private async Task PollOnceAsync(bool raiseChanged, CancellationToken ct)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var next = await _fetch(scope.ServiceProvider, ct);

            // The comparison runs before the swap. Startup fetches pass raiseChanged false, so
            // they never fire Changed.
            var changed = !SameSet(next, _snapshot);
            var previousCount = _snapshot.Count;
            _snapshot = next;
            _initialized = true;

            if (changed && raiseChanged)
            {
                _logger.LogInformation(
                    "Список тенантов изменился: было {Previous}, стало {Current} — пересборка генераторов",
                    previousCount, next.Count);
                var handlers = Changed;
                if (handlers is not null)
                    await handlers(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that host shutdown ends the ExecuteAsync loop instead of
            // being logged as a poll error.
            throw;
        }
        catch (Exception ex)
        {
            // A failed fetch leaves the old snapshot in place. A failing Changed handler is also
            // logged here, but by then the new snapshot is already stored.
            _logger.LogError(ex, "Ошибка опроса списка тенантов — снимок оставлен без изменений");
        }
    }

    private static bool SameSet(
        IReadOnlyCollection<ITenantSchedulingInfo> a,
        IReadOnlyCollection<ITenantSchedulingInfo> b)
    {
        // Lists count as the same when their sizes agree and every key of b occurs in a. Example:
        // a tenant whose offset moves from 3600 to 7200 produces a different key, so it counts as
        // a change.
        if (a.Count != b.Count) return false;
        var setA = a.Select(Key).ToHashSet();
        return b.All(t => setA.Contains(Key(t)));
    }

    private static (string PartitionKey, string? TimeZoneId, int? Offset) Key(ITenantSchedulingInfo t)
        => (t.PartitionKey, t.TimeZoneId, t.TimeZoneOffsetSeconds);
}
