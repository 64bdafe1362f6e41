// In-memory stand-in for the database provider's registration; not the real provider.
using Elladex.Queue.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elladex.Queue.InMemory;

public static class InMemoryServiceCollectionExtensions
{
    /// <summary>
    /// Хранилища очереди, статусов и монитора в памяти и лок партиций в памяти. Заменяет no-op хранилище
    /// статусов библиотеки, в каком бы порядке ни вызывались AddElladexQueue и этот метод.
    /// </summary>
    public static IServiceCollection AddElladexQueueInMemory(this IServiceCollection services)
    {
        services.AddSingleton<InMemoryQueueProvider>();
        services.AddSingleton<IQueueJobStore>(sp => sp.GetRequiredService<InMemoryQueueProvider>());
        services.AddSingleton<IJobAdminStore>(sp => sp.GetRequiredService<InMemoryQueueProvider>());
        services.Replace(ServiceDescriptor.Singleton<IJobStatusStore>(sp => sp.GetRequiredService<InMemoryQueueProvider>()));
        services.AddSingleton<IPartitionLock, InMemoryPartitionLock>();
        return services;
    }
}
