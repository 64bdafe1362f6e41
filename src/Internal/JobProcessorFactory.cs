/*
 * Resolves a job type's processor as a keyed service whose key is the job type string, and throws
 * ProcessorNotFoundException when none is registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

internal sealed class JobProcessorFactory : IJobProcessorFactory
{
    private readonly IServiceProvider _provider;

    public JobProcessorFactory(IServiceProvider provider)
    {
        _provider = provider;
    }

    public IJobProcessor GetByJobType(string jobType)
    {
        var processor = _provider.GetKeyedService<IJobProcessor>(jobType);
        return processor ?? throw new ProcessorNotFoundException(jobType);
    }
}
