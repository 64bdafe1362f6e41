/*
 * Declares an async hook that prepares a queue item's tenant scope from its job JSON.
 */
namespace Elladex.Queue.Abstractions;

public interface IQueueTenantScopeInitializer
{
    Task InitializeAsync(QueueItem item, string jobDataJson, CancellationToken ct = default);
}
