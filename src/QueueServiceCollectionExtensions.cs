/*
 * Registers the background job queue in dependency injection. AddElladexQueue wires the shared
 * core: scoped services for each unit of work, plus singleton transport, metrics and hosted
 * services. Defaults are added with TryAdd, so a store or clock registered earlier by a provider
 * wins over them. The other methods add one job type's processor and options, recurring job
 * sources, or a polled tenant list on top of that core.
 */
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
        // Configure is attached even when configure is null, so QueueOptions always resolves with
        // its defaults; these actions run in registration order, so later Configure calls can
        // overwrite what this one set.
        services.AddOptions<QueueOptions>().Configure(options => configure?.Invoke(options));
        // Because of TryAdd, a TimeProvider registered before this call (for example a fake clock
        // in tests) is kept.
        services.TryAddSingleton(TimeProvider.System);
        // This no-op store is used only when nothing registered IJobStatusStore before this call;
        // a provider that runs later must use Replace to override it.
        services.TryAddSingleton<IJobStatusStore, NullJobStatusStore>();
        services.TryAddSingleton<IQueuePlacementContext>(SingleQueuePlacementContext.Instance);

        services.AddScoped<IJobProcessorFactory, JobProcessorFactory>();
        services.AddScoped<JobStatusReporter>();
        // This line and the next forward to the same scoped JobStatusReporter, so both interfaces
        // share one instance per scope.
        services.AddScoped<IJobStatusReporter>(sp => sp.GetRequiredService<JobStatusReporter>());
        services.AddScoped<IJobStatusReporterScope>(sp => sp.GetRequiredService<JobStatusReporter>());
        services.AddScoped<IJobStatusQueryService, JobStatusQueryService>();
        services.AddScoped<IJobCancellationService, JobCancellationService>();
        services.AddScoped<IJobAdminService, JobAdminService>();
        services.AddScoped<IQueuePublisher, QueuePublisher>();
        services.AddScoped<IQueueProcessor, QueueProcessor>();

        services.AddSingleton<QueueMetrics>();
        // Unlike the defaults above, this uses AddSingleton, so any earlier IQueueStore
        // registration is overridden when a single instance is resolved.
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
        // The processor is keyed by the exact jobType string, so lookups need the same casing.
        services.AddKeyedScoped<IJobProcessor, TProcessor>(jobType);
        // Each call appends a separate Configure action. Calling it twice with the same jobType
        // replaces the whole JobTypeOptions entry through the indexer below; it does not merge the
        // settings.
        services.Configure<QueueOptions>(options =>
        {
            var jobTypeOptions = new JobTypeOptions();
            configure?.Invoke(jobTypeOptions);
            options.JobTypes[jobType] = jobTypeOptions;
        });
        return services;
    }

    /// <summary>
    /// Источник повторяющихся задач по cron-расписанию (5 полей — стандартный cron, 6 — с секундами).
    /// </summary>
    public static IServiceCollection AddRecurringJobSource<TSource>(this IServiceCollection services, string jobType,
        string cron, bool runOnStartup = false, bool singleInstance = false)
        where TSource : class, IRecurringJobSource
        => services.AddRecurringJobSource<TSource>(new RecurringJobSourceRegistration(typeof(TSource), jobType,
            TenantedRecurringJobHostedService.ParseCron(cron), TimeSpan.Zero, runOnStartup, singleInstance));

    /// <summary>
    /// Источник повторяющихся задач с интервалом: первая генерация сразу на старте, затем каждые <paramref name="interval" />.
    /// </summary>
    public static IServiceCollection AddRecurringJobSource<TSource>(this IServiceCollection services, string jobType,
        TimeSpan interval, bool singleInstance = false)
        where TSource : class, IRecurringJobSource
        => services.AddRecurringJobSource<TSource>(new RecurringJobSourceRegistration(typeof(TSource), jobType,
            null, interval, false, singleInstance));

    private static IServiceCollection AddRecurringJobSource<TSource>(this IServiceCollection services,
        RecurringJobSourceRegistration registration)
        where TSource : class, IRecurringJobSource
    {
        // TryAddScoped registers the source type only once, even when it serves several job types.
        services.TryAddScoped<TSource>();
        // Each call adds another registration singleton, so several sources can be enumerated side
        // by side.
        services.AddSingleton(registration);
        return services;
    }

    /// <summary>
    /// Мульти-тенантный источник повторяющихся задач: свой cron-цикл на каждого тенанта из
    /// <see cref="ITenantListProvider" /> в его таймзоне.
    /// </summary>
    public static IServiceCollection AddTenantedRecurringJobSource<TSource>(this IServiceCollection services,
        string jobType, string cron, bool runOnStartup = false, bool singleInstance = false)
        where TSource : class, ITenantedRecurringJobSource
    {
        services.TryAddScoped<TSource>();
        // The cron text is stored unparsed here, unlike the non-tenanted overload, which parses it
        // at registration.
        services.AddSingleton(new TenantedRecurringSourceRegistration(typeof(TSource), jobType, cron, runOnStartup, singleInstance));
        // AddHostedService skips a duplicate, so several tenanted sources share one
        // TenantedRecurringJobHostedService.
        services.AddHostedService<TenantedRecurringJobHostedService>();
        return services;
    }

    /// <summary>
    /// Список тенантов, получаемый <paramref name="fetch" /> и обновляемый фоновым опросом каждые <paramref name="pollInterval" />.
    /// </summary>
    public static IServiceCollection AddTenantListProvider(this IServiceCollection services,
        Func<IServiceProvider, CancellationToken, Task<IReadOnlyCollection<ITenantSchedulingInfo>>> fetch,
        TimeSpan pollInterval)
    {
        services.AddSingleton(new TenantListProviderRegistration(pollInterval));
        // ActivatorUtilities passes fetch explicitly and resolves the other constructor arguments
        // from the container.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<PollingTenantListProvider>(sp, fetch));
        // ITenantListProvider and the hosted service below resolve the same singleton, so the
        // polling loop refreshes the list that readers see.
        services.AddSingleton<ITenantListProvider>(sp => sp.GetRequiredService<PollingTenantListProvider>());
        services.AddHostedService(sp => sp.GetRequiredService<PollingTenantListProvider>());
        return services;
    }
}
