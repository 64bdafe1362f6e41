using Elladex.Queue.Abstractions;
using Elladex.Queue.InMemory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Elladex.Queue.Tests;

/// <summary>Данные тестовой задачи с владельцем.</summary>
public sealed class TestData : BaseJobData, IJobOwnership
{
    public string Name { get; set; } = "";
    public string? Key { get; set; }
    public string? Partition { get; set; }
    public Guid? CompanyId { get; set; }
    public Guid? OwnerUserId { get; set; }
    public override string? JobKey => Key;
    public override string? PartitionKey => Partition;
}

/// <summary>Хост, собранный так, как его собирает пользователь библиотеки.</summary>
internal static class QueueTestHost
{
    public static IHost Build(Action<IServiceCollection>? services = null, Action<QueueOptions>? options = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddElladexQueue(options);
        builder.Services.AddElladexQueueInMemory();
        services?.Invoke(builder.Services);
        return builder.Build();
    }

    public static async Task<T> InScopeAsync<T>(this IHost host, Func<IServiceProvider, Task<T>> action)
    {
        await using var scope = host.Services.CreateAsyncScope();
        return await action(scope.ServiceProvider);
    }

    public static Task<T> Get<TService, T>(this IHost host, Func<TService, Task<T>> action) where TService : notnull
        => host.InScopeAsync(sp => action(sp.GetRequiredService<TService>()));
}
