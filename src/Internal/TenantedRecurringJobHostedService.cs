using Cronos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Context;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Internal;

/// <summary>
/// Tenanted-генераторы повторяющихся задач: на каждого тенанта из <see cref="ITenantListProvider"/> свой
/// cron-цикл в его таймзоне. Список генераторов фиксированный — один на регистрацию в DI, меняется только состав
/// циклов (по JobType × тенант).
///
/// Циклы собираются при старте и пересобираются по событию от провайдера (<see cref="ITenantListProvider.Changed"/>);
/// залповые события схлопываются one-pending-gate. При сбое GetTenantsAsync состав циклов не меняется;
/// при ошибке выполнения для конкретного тенанта — только эта итерация пропускается.
/// </summary>
internal sealed class TenantedRecurringJobHostedService : BackgroundService
{
    private readonly record struct LoopKey(string JobType, string PartitionKey);
    private sealed class ActiveLoop
    {
        /// <summary>Снимок тенанта, на котором стартовал цикл.</summary>
        public required ITenantSchedulingInfo Tenant { get; init; }

        public required CancellationTokenSource Cts { get; init; }
        public required Task Task { get; init; }

        /// <summary>Подпись расписания цикла: (TimeZoneId, TimeZoneOffsetSeconds); меняется — цикл пересобирается.</summary>
        public (string? TimeZoneId, int? TimeZoneOffsetSeconds) TimeZoneSignature => (Tenant.TimeZoneId, Tenant.TimeZoneOffsetSeconds);
    }

    private sealed class NoopHandle : IAsyncDisposable
    {
        public static readonly NoopHandle Instance = new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    // Ключ leader-лока: recurring:<jobType>:<tenant>.
    private const string LeaderLockKeyPrefix = "recurring:";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPartitionLock _partitionLock;
    private readonly ITenantListProvider _tenants;
    private readonly IOptions<QueueOptions> _options;
    private readonly ILogger<TenantedRecurringJobHostedService> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly TenantedRecurringSourceRegistration[] _registrations;
    /// <summary>
    /// This dictionary is changed only under _refreshGate: in DiffAndApplyAsync, and in
    /// StopAllLoopsAsync during shutdown.
    /// </summary>
    private readonly Dictionary<LoopKey, ActiveLoop> _active = new();

    // Сцепка пересборок состава циклов: one-pending-gate (WaitAsync(0)). При залповых событиях прогоны
    // схлопываются: каждый вызов взводит флаг догона, а уже идущий прогон повторяет DiffAndApplyAsync, пока флаг взведён.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// A value of 1 means a rebuild has been requested but not yet taken by a pass.
    /// </summary>
    private int _pendingRefresh;
    private CancellationToken _stoppingToken;

    public TenantedRecurringJobHostedService(
        IServiceScopeFactory scopeFactory,
        IPartitionLock partitionLock,
        ITenantListProvider tenantListProvider,
        IEnumerable<TenantedRecurringSourceRegistration> registrations,
        IOptions<QueueOptions> options,
        ILogger<TenantedRecurringJobHostedService> logger,
        TimeProvider? timeProvider = null)
    {
        _scopeFactory = scopeFactory;
        _partitionLock = partitionLock;
        _tenants = tenantListProvider;
        _options = options;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _registrations = [.. registrations];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // On this early exit the service never subscribes to Changed, so tenant changes are
        // ignored.
        if (!_options.Value.BackgroundProcessingEnabled || _registrations.Length == 0)
        {
            // Ранний выход (BackgroundProcessingEnabled=false / нет регистраций): пишем в лог ОДНО информационное
            // сообщение с метаданными, чтобы это состояние было видно при диагностике.
            _logger.LogInformation(
                "Tenanted-планировщик не запущен: BackgroundProcessingEnabled={Enabled}, зарегистрировано генераторов={Count}",
                _options.Value.BackgroundProcessingEnabled,
                _registrations.Length);
            return;
        }

        _logger.LogInformation(
            "Tenanted-планировщик запускается. Зарегистрированные генераторы: {JobTypes}",
            string.Join(", ", _registrations.Select(r => $"{r.JobType} (SingleInstance={r.SingleInstance})")));

        // Отдаём управление хосту: дальнейшая работа идёт асинхронно.
        await Task.Yield();

        // Отложенный старт, если задан RecurringStartupDelay; отмена во время ожидания — выход без обработки.
        if (!await DelayStartupAsync(stoppingToken))
            return;

        // The token is stored before subscribing, because the Changed handler and StartLoop both
        // read _stoppingToken.
        _stoppingToken = stoppingToken;
        _tenants.Changed += OnTenantsChangedAsync;
        try
        {
            try
            {
                await RefreshLoopsAsync(stoppingToken);
                // ExecuteAsync stays alive until stop, because the actual work runs in the loop
                // tasks and the Changed handler.
                await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // Unsubscribing first stops further Changed events from requesting rebuilds while
            // loops are being shut down.
            _tenants.Changed -= OnTenantsChangedAsync;
            await StopAllLoopsAsync();
        }
    }

    /// <summary>Обработчик события Changed провайдера: пересборка состава циклов.</summary>
    private Task OnTenantsChangedAsync(CancellationToken ct) => RefreshLoopsAsync(_stoppingToken);

    /// <summary>
    /// Откладывает запуск генераторов на <see cref="QueueOptions.RecurringStartupDelay"/>, если задержка задана.
    /// Обрыв на stoppingToken — <c>false</c> (без обработки).
    /// </summary>
    private async Task<bool> DelayStartupAsync(CancellationToken ct)
    {
        var delay = _options.Value.RecurringStartupDelay;
        if (delay <= TimeSpan.Zero)
            return true;

        _logger.LogInformation("Генерация повторяющихся задач (tenanted) отложена на {Delay} после старта", delay);
        try
        {
            await Task.Delay(delay, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Пересобирает состав циклов: one-pending-gate схлопывает залповые события, а DiffAndApplyAsync
    /// повторяется, пока за время его работы приходят новые запросы.
    /// </summary>
    private async Task RefreshLoopsAsync(CancellationToken ct)
    {
        // The flag is raised before trying the gate, so a request that arrives while another pass
        // holds the gate is not lost: that pass sees the flag and runs again.
        Interlocked.Exchange(ref _pendingRefresh, 1);
        if (!await _refreshGate.WaitAsync(0, CancellationToken.None))
            return; // прогон уже идёт — запрос схлопнулся

        try
        {
            // The flag is cleared before each DiffAndApplyAsync, so any request raised during the
            // pass triggers one more pass. Ten events during one pass cause at most one extra
            // pass.
            while (Interlocked.Exchange(ref _pendingRefresh, 0) == 1 && !ct.IsCancellationRequested)
                await DiffAndApplyAsync(ct);
        }
        finally
        {
            _refreshGate.Release();
        }

        // A request raised after the last check but before the release failed to take the gate,
        // so it is run here.
        if (Volatile.Read(ref _pendingRefresh) == 1 && !ct.IsCancellationRequested)
            await RefreshLoopsAsync(ct);
    }

    /// <summary>
    /// Сверяет желаемые циклы (JobType × тенант) с активными: лишние останавливает, недостающие запускает,
    /// циклы с изменившейся таймзоной (TimeZoneId/Offset) пересобирает (остановка+старт).
    /// </summary>
    private async Task DiffAndApplyAsync(CancellationToken ct)
    {
        IReadOnlyCollection<ITenantSchedulingInfo> tenants;
        try
        {
            tenants = await _tenants.GetTenantsAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось получить список тенантов — состав циклов не изменён");
            // Returning here leaves _active as it was, so every running loop keeps going on its
            // old snapshot.
            return;
        }

        var desired = new Dictionary<LoopKey, ITenantSchedulingInfo>();
        foreach (var registration in _registrations)
            foreach (var tenant in tenants)
                desired[new LoopKey(registration.JobType, tenant.PartitionKey)] = tenant;

        // Остановить циклы, которых больше нет или у которых изменилась таймзона (пересоберутся на следующем шаге).
        var toStop = new List<LoopKey>();
        foreach (var (key, loop) in _active)
        {
            // Only TimeZoneId and TimeZoneOffsetSeconds trigger a restart. Other tenant changes
            // keep the running loop with its original snapshot.
            if (!desired.TryGetValue(key, out var tenant) || loop.TimeZoneSignature != (tenant.TimeZoneId, tenant.TimeZoneOffsetSeconds))
                toStop.Add(key);
        }
        foreach (var key in toStop)
            await StopLoopAsync(key);

        // Запустить недостающие.
        var started = 0;
        foreach (var (key, tenant) in desired)
        {
            if (!_active.ContainsKey(key))
            {
                // Registrations that share a JobType map to the same key, and First always picks
                // the earliest of them.
                var registration = _registrations.First(r => r.JobType == key.JobType);
                StartLoop(key, tenant, registration);
                started++;
            }
        }

        // Разбивка активных циклов по генераторам.
        var perJobType = _active.Keys
            .GroupBy(k => k.JobType)
            .Select(g => $"{g.Key}={g.Count()}")
            .OrderBy(s => s);
        _logger.LogInformation(
            "Tenanted-генераторы пересобраны: тенантов={TenantCount}, запущено циклов={Started}, остановлено={Stopped}, всего активно={Active} [{PerJobType}]",
            tenants.Count,
            started,
            toStop.Count,
            _active.Count,
            string.Join(", ", perJobType));
    }

    private void StartLoop(LoopKey key, ITenantSchedulingInfo tenant, TenantedRecurringSourceRegistration registration)
    {
        // The source is linked to the stopping token so host shutdown cancels every loop, while
        // its own Cts lets one loop be stopped alone.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_stoppingToken);
        var task = RunTenantCronLoopAsync(registration, tenant, cts.Token);
        _active[key] = new ActiveLoop { Tenant = tenant, Cts = cts, Task = task };
        _logger.LogDebug(
            "Запущен цикл генератора {JobType} для тенанта {Tenant} (таймзона: id={TimeZoneId}, offset={Offset}с)",
            key.JobType, key.PartitionKey, tenant.TimeZoneId ?? "—", tenant.TimeZoneOffsetSeconds);
    }

    private async Task StopLoopAsync(LoopKey key)
    {
        // Removing the entry first makes a second stop of the same key a no-op.
        if (!_active.Remove(key, out var loop)) return;
        await loop.Cts.CancelAsync();
        // Awaiting the old task ensures it has finished before DiffAndApplyAsync starts a
        // replacement under the same key.
        try { await loop.Task; }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogError(ex, "Ошибка при остановке цикла {JobType}/{Tenant}", key.JobType, key.PartitionKey); }
        finally { loop.Cts.Dispose(); }
        _logger.LogDebug("Остановлен цикл генератора {JobType} для тенанта {Tenant}", key.JobType, key.PartitionKey);
    }

    private async Task StopAllLoopsAsync()
    {
        // The gate waits out a rebuild pass still running on the Changed handler's thread. The
        // keys are copied because StopLoopAsync removes entries from _active while this loop
        // iterates.
        await _refreshGate.WaitAsync(CancellationToken.None);
        try
        {
            foreach (var key in _active.Keys.ToList())
                await StopLoopAsync(key);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task RunTenantCronLoopAsync(TenantedRecurringSourceRegistration registration, ITenantSchedulingInfo tenant, CancellationToken ct)
    {
        CronExpression cron;
        TimeZoneInfo tz;
        try
        {
            cron = ParseCron(registration.Cron);
            tz = TenantTimeZoneResolver.Resolve(tenant);
        }
        catch (Exception ex)
        {
            // The returned task completes but the entry stays in _active, so this key is not
            // retried until the tenant disappears or its time zone changes.
            _logger.LogError(ex, "Некорректный cron/таймзона для {JobType}/{Tenant} — цикл не запущен", registration.JobType, tenant.PartitionKey);
            return;
        }

        _logger.LogDebug(
            "Генератор {JobType} для тенанта {Tenant}: cron='{Cron}', таймзона={TimeZone}",
            registration.JobType, tenant.PartitionKey, registration.Cron, tz.Id);

        // RunOnStartup: однократная генерация на старте цикла, до ожидания первого срабатывания cron-выражения.
        if (registration.RunOnStartup)
            await GenerateAndPublishAsync(registration, tenant, ct);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
                // Cronos treats fromUtc as exclusive, so a tick that fires exactly on an
                // occurrence gets the next one. For "0 3 * * *" in a UTC+3 zone, the result is
                // 00:00 UTC.
                var nextUtc = cron.GetNextOccurrence(nowUtc, tz);
                if (nextUtc is null)
                {
                    _logger.LogWarning("Cron {JobType}/{Tenant} больше не даёт срабатываний — остановка цикла", registration.JobType, tenant.PartitionKey);
                    return;
                }

                // Логируем UTC и локальное время в таймзоне тенанта (только на уровне Debug).
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    var nextLocal = TimeZoneInfo.ConvertTimeFromUtc(nextUtc.Value, tz);
                    _logger.LogDebug("Следующее срабатывание {JobType} для тенанта {Tenant}: {NextUtc:O} UTC ({NextLocal:yyyy-MM-dd HH:mm:ss} {TimeZone})",
                        registration.JobType, tenant.PartitionKey, nextUtc.Value, nextLocal, tz.Id);
                }

                await RecurringJobHostedService.DelayUntilAsync(nextUtc.Value, _timeProvider, ct);

                // The next occurrence is computed from the clock after generation finishes, so
                // occurrences that fall inside a long generation are skipped, not caught up.
                await GenerateAndPublishAsync(registration, tenant, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Cron регистрации: 5 полей → стандартный cron, 6 и более → с секундами.
    /// </summary>
    internal static CronExpression ParseCron(string cron)
    {
        var fieldCount = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        var format = fieldCount >= 6 ? CronFormat.IncludeSeconds : CronFormat.Standard;
        return CronExpression.Parse(cron, format);
    }

    /// <summary>
    /// Опрос тенанта: лидерский лок (при SingleInstance) → генерация → публикация. Если лок держит другой
    /// инстанс, тик пропускается. Ошибка одной итерации — логируется и не роняет цикл.
    /// </summary>
    private async Task GenerateAndPublishAsync(TenantedRecurringSourceRegistration registration, ITenantSchedulingInfo tenant, CancellationToken ct)
    {
        try
        {
            // A new scope per tick gives the source and publisher fresh scoped dependencies each
            // time.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var source = (ITenantedRecurringJobSource)scope.ServiceProvider.GetRequiredService(registration.SourceType);
            var publisher = scope.ServiceProvider.GetRequiredService<IQueuePublisher>();

            // Контекст лога: каждое событие тика генератора несёт тип задачи и тенант.
            using (LogContext.PushProperty("JobType", source.JobType))
            using (LogContext.PushProperty("Tenant", tenant.PartitionKey))
            {
                var lockKey = LeaderLockKeyPrefix + source.JobType + ":" + tenant.PartitionKey;
                IAsyncDisposable? leaderLock = registration.SingleInstance
                    ? await _partitionLock.TryAcquireAsync(lockKey, ct)
                    : NoopHandle.Instance;
                // A null result means another instance holds the lock for this JobType and tenant,
                // so this instance generates nothing on this tick.
                if (leaderLock is null)
                {
                    _logger.LogDebug("Генерация {JobType}/{Tenant} выполняется другим инстансом — пропуск тика", source.JobType, tenant.PartitionKey);
                }
                else
                {
                    // The lock is held across all retries and the publish, and is released only
                    // when this block ends.
                    await using var handle = leaderLock;
                    await RecurringJobRetry.ExecuteAsync(async () =>
                    {
                        var jobs = await source.GenerateForTenantAsync(tenant, ct);
                        if (jobs.Count == 0) return;

                        var queued = await publisher.EnqueueRangeAsync(source.JobType, jobs, ct);
                        _logger.LogInformation("Поставлено {Count} задач {JobType} для тенанта {Tenant}", queued.Count, source.JobType, tenant.PartitionKey);
                    }, _timeProvider, _logger, ct);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogError(ex, "Ошибка при генерации задач {JobType} для тенанта {Tenant}", registration.JobType, tenant.PartitionKey); }
    }
}
