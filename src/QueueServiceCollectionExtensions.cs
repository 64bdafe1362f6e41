using Elladex.Queue.Abstractions;
using Elladex.Queue.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elladex.Queue;

/// <summary>Регистрация очереди фоновых задач в DI.</summary>
public static class QueueServiceCollectionExtensions
{
    /// <summary>
    /// Сервисы очереди: публикация, транспорт, обработка, статусы, отмена, монитор и повторяющиеся задачи.
    /// Хранилища очереди и лок партиций регистрирует провайдер БД; без него статусы — no-op.
    /// </summary>
    public static IServiceCollection AddElladexQueue(this IServiceCollection services, Action<QueueOptions>? configure = null)
    {
        services.AddOptions<QueueOptions>().Configure(options => configure?.Invoke(options));
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IJobStatusStore, NullJobStatusStore>();
        services.TryAddSingleton<IQueuePlacementContext>(SingleQueuePlacementContext.Instance);

        services.AddScoped<IJobProcessorFactory, JobProcessorFactory>();
        services.AddScoped<JobStatusReporter>();
        services.AddScoped<IJobStatusReporter>(sp => sp.GetRequiredService<JobStatusReporter>());
        services.AddScoped<IJobStatusReporterScope>(sp => sp.GetRequiredService<JobStatusReporter>());
        services.AddScoped<IJobStatusQueryService, JobStatusQueryService>();
        services.AddScoped<IJobCancellationService, JobCancellationService>();
        services.AddScoped<IJobAdminService, JobAdminService>();
        services.AddScoped<IQueuePublisher, QueuePublisher>();
        services.AddScoped<IQueueProcessor, QueueProcessor>();

        services.AddSingleton<QueueMetrics>();
        services.AddSingleton<IQueueStore, ChannelQueueStore>();
        services.AddSingleton<IQueueSubscriber, QueueSubscriber>();
        services.AddHostedService<QueueHostedService>();
        services.AddHostedService<RecurringJobHostedService>();
        return services;
    }

    /// <summary>
    /// Обработчик <typeparamref name="TProcessor" /> для типа задачи <paramref name="jobType" /> и его настройки.
    /// </summary>
    public static IServiceCollection AddQueueJobProcessor<TProcessor>(this IServiceCollection services, string jobType,
        Action<JobTypeOptions>? configure = null)
        where TProcessor : class, IJobProcessor
    {
        services.AddKeyedScoped<IJobProcessor, TProcessor>(jobType);
        services.Configure<QueueOptions>(options =>
        {
            var jobTypeOptions = new JobTypeOptions();
            configure?.Invoke(jobTypeOptions);
            options.JobTypes[jobType] = jobTypeOptions;
        });
        return services;
    }
}
