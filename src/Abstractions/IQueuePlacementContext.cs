/*
 * Declares queue placement lookup: default, current and ready ids, per-company resolution for
 * reads or writes, and disposable scopes.
 */
namespace Elladex.Queue.Abstractions;

using System.Collections.Generic;

public interface IQueuePlacementContext
{
    string DefaultPlacementId { get; }
    string CurrentPlacementId { get; }
    IReadOnlyCollection<string> GetReadyPlacementIds();
    string ResolvePlacementId(Guid? companyId, bool forWrite);
    IDisposable BeginPlacementScope(string placementId);
}
