/*
 * Implements placement with a single fixed id, returning "default" for every query and resolution
 * regardless of arguments.
 */
namespace Elladex.Queue.Internal;

using System.Collections.Generic;
using Elladex.Queue.Abstractions;

internal sealed class SingleQueuePlacementContext : IQueuePlacementContext
{
    public static readonly SingleQueuePlacementContext Instance = new();

    private const string DefaultId = "default";

    public string DefaultPlacementId => DefaultId;
    public string CurrentPlacementId => DefaultId;

    /// <summary>
    /// Allocates a new one-element array on each call.
    /// </summary>
    public IReadOnlyCollection<string> GetReadyPlacementIds() => new[] { DefaultId };

    public string ResolvePlacementId(Guid? companyId, bool forWrite) => DefaultId;

    /// <summary>
    /// The requested id is ignored, and disposing the shared scope has no effect, so repeated or
    /// nested disposal changes nothing.
    /// </summary>
    public IDisposable BeginPlacementScope(string placementId) => NoopScope.Instance;

    private sealed class NoopScope : IDisposable
    {
        public static readonly NoopScope Instance = new();
        public void Dispose()
        {
        }
    }
}
