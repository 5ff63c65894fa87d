/*
 * Implements the Quartz.NET job store on Valkey through StackExchange.Redis by running each store
 * call as a StoreSession against one database and one shared cluster lock. Initialize must run
 * first: it builds the keys, the lock and the StoreContext that later calls read, and a call made
 * before it throws InvalidOperationException. Mutating calls go through WriteAsync, which takes
 * the lock, runs the session action, commits with the lock's fence and only then raises the
 * session's pending signals. Lookups mostly go through ReadAsync, which takes no lock.
 * SchedulerStarted checks the node in and starts a background loop that repeats check-in and
 * failed-node recovery every NodeCheckInInterval until Shutdown cancels it and checks the node
 * out.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Quartz;
using Quartz.Extensibility;
using StackExchange.Redis;
using ClusterNode = Quartz.ClusterNode;
using Elladex.Persistence.Scheduler.Valkey.Internal;

namespace Elladex.Persistence.Scheduler.Valkey;

/// <summary>
///     Хранилище заданий Quartz.NET на Valkey.
/// </summary>
public sealed class ValkeyJobStore : IJobStore {
    /// <summary>
    /// Created once in the constructor from the optional type loader and handed to the StoreContext
    /// in Initialize, so all sessions of this store share this one codec instance.
    /// </summary>
    private readonly StoreCodec codec;

    /// <summary>
    ///     Остановка цикла проверки кластера.
    /// </summary>
    private CancellationTokenSource? clusterLoopStop;

    /// <summary>
    ///     Задача цикла проверки кластера, запущенная после старта планировщика.
    /// </summary>
    private Task? clusterLoop;

    /// <summary>
    /// Only stored by the constructor; the IDatabase is taken from it in Initialize.
    /// </summary>
    private readonly IConnectionMultiplexer multiplexer;
    /// <summary>
    /// The options Value is read once in the constructor; the key prefix, lock timeouts, check-in
    /// interval and failure threshold are all read from this object afterwards.
    /// </summary>
    private readonly ValkeyJobStoreOptions options;
    /// <summary>
    /// May be null; both places that signal the scheduler, the cluster loop and WriteAsync, test
    /// for null first and skip signalling.
    /// </summary>
    private readonly ISchedulerSignaler? signaler;
    /// <summary>
    /// Drives the cluster loop's PeriodicTimer and the pause timestamps built by Record, and is
    /// also placed in the StoreContext given to sessions.
    /// </summary>
    private readonly TimeProvider timeProvider;
    private readonly ILogger logger;

    /// <summary>
    /// These four stay null until Initialize sets them. Initialize assigns context last, so the
    /// methods below test only context and then use database and storeLock with the null-forgiving
    /// operator.
    /// </summary>
    private IDatabase? database;
    private StoreContext? context;
    private ValkeyLock? storeLock;
    private SchedulerIdentity? identity;

    /// <summary>
    ///     Создаёт хранилище заданий.
    /// </summary>
    /// <param name="multiplexer">Подключение к серверу.</param>
    /// <param name="options">Настройки хранилища.</param>
    /// <param name="signaler">Канал сигналов планировщика.</param>
    /// <param name="timeProvider">Провайдер времени.</param>
    /// <param name="loggerFactory">Фабрика журналирования.</param>
    /// <param name="typeLoader">Загрузчик пользовательских типов.</param>
    public ValkeyJobStore(
        IConnectionMultiplexer multiplexer,
        IOptions<ValkeyJobStoreOptions> options,
        ISchedulerSignaler? signaler,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        ITypeLoader? typeLoader = null) {
        // These argument checks run before any field is assigned.
        ArgumentNullException.ThrowIfNull(multiplexer);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        this.multiplexer = multiplexer;
        this.options = options.Value;
        this.signaler = signaler;
        this.timeProvider = timeProvider;
        logger = loggerFactory.CreateLogger<ValkeyJobStore>();
        // A null typeLoader is passed through to the codec unchanged.
        codec = new StoreCodec(typeLoader);
    }

    /// <summary>
    /// Constant values: this store always reports itself as persistent and clustered.
    /// </summary>
    public bool SupportsPersistence => true;
    public bool Clustered => true;

    /// <inheritdoc />
    public TimeSpan EstimatedTimeToReleaseAndAcquireTrigger => TimeSpan.FromMilliseconds(20);

    /// <inheritdoc />
    public TimeSpan GetAcquireRetryDelay(int failureCount) {
        // Both the exponent and the result are capped. A failureCount of 0 gives 100 ms, 3 gives
        // 800 ms and 5 gives 3200 ms. A count of 6 or more would give 6400 ms, which the next line
        // clips to 5000 ms. A negative count gives a fraction, so -1 gives 50 ms.
        var delay = 100 * Math.Pow(2, Math.Min(failureCount, 6));
        return TimeSpan.FromMilliseconds(Math.Min(5000, delay));
    }

    /// <summary>
    ///     Регистрирует узел кластера и запускает проверку окончаний задач других узлов.
    /// </summary>
    /// <remarks>
    ///     Отметка узла и проверка окончаний выполняются через интервал <see cref="ValkeyJobStoreOptions.NodeCheckInInterval" />.
    ///     Ошибка отдельной проверки не прерывает работу планировщика: она записывается в журнал, а следующая проверка
    ///     выполняется в свой интервал. Сигнал планировщику отправляется только если проверка восстановила задания.
    /// </remarks>
    /// <param name="cancellationToken">Токен отмены.</param>
    public async ValueTask SchedulerStarted(CancellationToken cancellationToken = default) {
        // Runs as one locked write with a single commit. The node's own instance is recovered
        // first, then its check-in is recorded, then RecoverFailedNodes runs against
        // NodeFailureThreshold. Both recovery calls get true here, while the periodic loop passes
        // false to RecoverFailedNodes.
        await WriteAsync(session => {
            session.RecoverInstance(InstanceId, true);
            session.CheckIn(InstanceId, options.NodeCheckInInterval);
            session.RecoverFailedNodes(options.NodeFailureThreshold, true);
        }, cancellationToken).ConfigureAwait(false);
        // The loop is created only after the initial write succeeds. If that write throws, no
        // token source or loop exists, and a later Shutdown does nothing.
        clusterLoopStop = new CancellationTokenSource();
        // Task.Run gets CancellationToken.None, so the loop is always scheduled. Stopping it is
        // left to the token of clusterLoopStop, which the loop observes through the timer wait and
        // each write.
        clusterLoop = Task.Run(() => RunClusterLoopAsync(clusterLoopStop!.Token), CancellationToken.None);
    }

    /// <inheritdoc />
    public ValueTask SchedulerPaused(CancellationToken cancellationToken = default) {
        // Pausing or resuming the whole scheduler changes nothing stored here. The cluster loop
        // keeps checking in while the scheduler is paused.
        return default;
    }

    /// <inheritdoc />
    public ValueTask SchedulerResumed(CancellationToken cancellationToken = default) {
        return default;
    }

    /// <summary>
    ///     Останавливает цикл проверки и отменяет свою регистрацию в кластере.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    public async ValueTask Shutdown(CancellationToken cancellationToken = default) {
        // The whole block runs only when SchedulerStarted created a loop. A store that was
        // initialized but never started does not check out.
        if (clusterLoopStop is not null) {
            // Cancels the loop's token, then awaits the loop, so no check-in can run after the
            // check-out below.
            await clusterLoopStop.CancelAsync().ConfigureAwait(false);
            try {
                // Only cancellation is swallowed here. Any other exception escaping the loop
                // surfaces from Shutdown before the fields are cleared and before the check-out.
                await clusterLoop!.ConfigureAwait(false);
            } catch (OperationCanceledException) {
            }

            // Clearing these fields makes a second Shutdown call skip the whole block.
            clusterLoopStop.Dispose();
            clusterLoopStop = null;
            clusterLoop = null;
            if (context is not null) {
                // The check-out uses the caller's token and goes through the same lock and commit
                // as every other write.
                await WriteAsync(session => session.CheckOut(InstanceId), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    ///     Плановая проверка состояния кластера с интервалом <see cref="ValkeyJobStoreOptions.NodeCheckInInterval" />.
    /// </summary>
    private async Task RunClusterLoopAsync(CancellationToken cancellationToken) {
        // The timer uses the injected TimeProvider, so a fake provider controls when ticks happen.
        // The first tick comes one full interval after start, because SchedulerStarted already did
        // the first check-in.
        using var timer = new PeriodicTimer(options.NodeCheckInInterval, timeProvider);
        try {
            // When the token is cancelled, WaitForNextTickAsync throws OperationCanceledException,
            // and the outer catch turns that into a normal end of the loop.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
                try {
                    // Each tick is a separate locked write. With NodeCheckInInterval at 10 s, the
                    // node checks in at start and then about every 10 s. The count returned by
                    // RecoverFailedNodes decides whether a signal follows.
                    var recovered = await WriteAsync(session => {
                        session.CheckIn(InstanceId, options.NodeCheckInInterval);
                        return session.RecoverFailedNodes(options.NodeFailureThreshold, false);
                    }, cancellationToken).ConfigureAwait(false);
                    // A signal is sent only when at least one item was recovered, so idle ticks do
                    // not wake the scheduler, and only to a signaler the store was given.
                    if (recovered > 0 && signaler is not null) {
                        await signaler.SignalSchedulingChange(null, cancellationToken).ConfigureAwait(false);
                    }
                } catch (Exception e) when (e is not OperationCanceledException) {
                    logger.LogError(e, "Отметка узла {InstanceId} или проверка кластера завершились ошибкой", InstanceId);
                }
            }
        } catch (OperationCanceledException) {
        }
    }

    /// <inheritdoc />
    public ValueTask<List<ClusterNode>> QueryClusterNodes(CancellationToken cancellationToken = default) {
        // Reads node records without taking the lock and passes NodeFailureThreshold along with
        // the read.
        return ReadAsync(session => session.QueryClusterNodes(options.NodeFailureThreshold));
    }

    /// <summary>
    ///     Идентификатор текущего узла.
    /// </summary>
    internal string InstanceId
        => identity?.InstanceId ?? throw new InvalidOperationException("Хранилище не инициализировано");

    /// <summary>
    ///     Ключи хранилища.
    /// </summary>
    internal StoreKeys Keys
        => context?.Keys ?? throw new InvalidOperationException("Хранилище не инициализировано");

    /// <inheritdoc />
    public ValueTask Initialize(SchedulerIdentity identity, CancellationToken cancellationToken = default) {
        // Initialize only builds objects and sends nothing to the server, so it returns a
        // completed ValueTask. Calling it again replaces identity, database, lock and context.
        ArgumentNullException.ThrowIfNull(identity);
        this.identity = identity;
        database = multiplexer.GetDatabase();
        // The keys come from the configured prefix and the scheduler name. The lock below uses
        // their Lock key, so nodes contend on one lock only when this pair yields the same Lock
        // key.
        var keys = new StoreKeys(options.KeyPrefix, identity.SchedulerName);
        // This one lock object is used by every write and by ReadLockedAsync, with LockTimeout and
        // LockWaitTimeout taken from options.
        storeLock = new ValkeyLock(database, keys.Lock, options.LockTimeout, options.LockWaitTimeout);
        // Context is assigned after database and storeLock, so once the other methods find context
        // set, the fields they dereference are already in place.
        context = new StoreContext {
            Keys = keys,
            Codec = codec,
            Options = options,
            TimeProvider = timeProvider,
            Logger = logger,
            InstanceId = identity.InstanceId
        };

        logger.LogInformation("Хранилище заданий Valkey инициализировано: планировщик {SchedulerName}, узел {InstanceId}",
            identity.SchedulerName, identity.InstanceId);
        return default;
    }

    /// <summary>
    ///     Выполняет действие под общей блокировкой кластера и отправляет накопленные события. Отправка сигналов
    ///     происходит после записи и снятия блокировки, чтобы разбудившийся в этот момент узел сразу увидел изменения.
    /// </summary>
    private async ValueTask<T> WriteAsync<T>(Func<StoreSession, T> action, CancellationToken cancellationToken) {
        // The session is created before the lock is taken. It collects the pending events that are
        // raised only after the commit.
        var current = context ?? throw new InvalidOperationException("Хранилище не инициализировано");
        var session = new StoreSession(database!, current);
        // Waits for the lock under the caller's token. The returned handle supplies the Fence and
        // Key that Commit needs.
        var handle = await storeLock!.AcquireAsync(cancellationToken).ConfigureAwait(false);
        T result;
        try {
            // The action runs while the lock is held. If it throws, Commit is skipped, and the
            // exception passes on after the handle is disposed.
            result = action(session);
            // Commit receives the fence and key of this acquisition, so the write is tied to the
            // lock holding that produced them.
            session.Commit(handle.Fence, handle.Key);
            // The handle is marked only after Commit returns, so a handle whose action or Commit
            // failed reaches DisposeAsync unmarked.
            handle.MarkReleasedByServer();
        } finally {
            // Disposal runs on success and on failure alike.
            await handle.DisposeAsync().ConfigureAwait(false);
        }

        // Events are raised only when the action and Commit both succeed. If raising fails, the
        // write is already committed, so the caller gets an exception even though the data was
        // stored. A store given no signaler raises none.
        if (signaler is not null) {
            await session.Pending.Raise(signaler, cancellationToken).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    ///     Действие записи без возвращаемого значения.
    /// </summary>
    private async ValueTask WriteAsync(Action<StoreSession> action, CancellationToken cancellationToken) {
        // Adapts an action without a result to the generic overload by returning a placeholder 0,
        // so both overloads share one lock, commit and signalling path.
        await WriteAsync(session => {
            action(session);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Выполняет действие без общей блокировки. Используется для только читающих операций.
    /// </summary>
    private ValueTask<T> ReadAsync<T>(Func<StoreSession, T> action) {
        // This method is not async: the action runs synchronously on the calling thread. An
        // exception from the action is therefore thrown by the public method call itself, not
        // stored in the returned ValueTask. The public methods do not pass their cancellation
        // token here.
        var current = context ?? throw new InvalidOperationException("Хранилище не инициализировано");
        // The session is dropped after the action; this path has no Commit and raises no signals.
        return ValueTask.FromResult(action(new StoreSession(database!, current)));
    }

    /// <summary>
    ///     Выполняет читающее действие под общей блокировкой кластера.
    /// </summary>
    private async ValueTask<T> ReadLockedAsync<T>(Func<StoreSession, T> action, CancellationToken cancellationToken) {
        // Used only by GetTriggerState; every other read in this class goes through ReadAsync.
        var current = context ?? throw new InvalidOperationException("Хранилище не инициализировано");
        // Takes the same lock as WriteAsync, so the read waits while a write holds it.
        var handle = await storeLock!.AcquireAsync(cancellationToken).ConfigureAwait(false);
        try {
            // Nothing is committed and MarkReleasedByServer is not called, so the handle always
            // reaches DisposeAsync unmarked on this path.
            return action(new StoreSession(database!, current));
        } finally {
            await handle.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Формирует сведения о паузе с текущим временем.
    /// </summary>
    private PauseInfo Record(PauseDetails? details) {
        // Record is invoked inside the write lambdas, so the timestamp is read after the lock is
        // acquired, not when the public method was called. The details may be null, which the
        // plain Pause overloads pass.
        return StoreSession.RecordPause(details, timeProvider.GetUtcNow());
    }

    /// <inheritdoc />
    public ValueTask Clear(CancellationToken cancellationToken = default) {
        // A full clear is one locked write like any other mutation.
        return WriteAsync(session => session.ClearAll(), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask ScheduleJob(IJobDetail job, IOperableTrigger trigger, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ScheduleJob(job, trigger), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask AddJob(IJobDetail job, AddJobOptions options = default, CancellationToken cancellationToken = default) {
        // Only the Replace flag of AddJobOptions reaches the session.
        return WriteAsync(session => session.AddJob(job, options.Replace), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask ScheduleJobs(IReadOnlyDictionary<IJobDetail, IReadOnlyCollection<IOperableTrigger>> triggersAndJobs, ScheduleJobOptions options = default,
        CancellationToken cancellationToken = default) {
        // Only Replace from ScheduleJobOptions is used, and all jobs and triggers go into one
        // locked write and one commit.
        return WriteAsync(session => session.ScheduleJobs(triggersAndJobs, options.Replace), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> DeleteJob(JobKey jobKey, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.RemoveJob(jobKey), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<JobKey>> DeleteJobs(IReadOnlyCollection<JobKey> jobKeys, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.RemoveJobs(jobKeys), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<JobKey>> DeleteJobs(GroupMatcher<JobKey> matcher, CancellationToken cancellationToken = default) {
        // The matcher is checked before the lock is taken, so a null matcher fails without waiting
        // for the lock.
        ArgumentNullException.ThrowIfNull(matcher);
        return WriteAsync(session => session.RemoveJobs(matcher), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<IJobDetail?> GetJob(JobKey jobKey, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.GetJob(jobKey));
    }

    /// <inheritdoc />
    public ValueTask AddTrigger(IOperableTrigger trigger, AddTriggerOptions options = default, CancellationToken cancellationToken = default) {
        // Passes the Replace flag and a fixed true as the third argument.
        return WriteAsync(session => session.AddTrigger(trigger, options.Replace, true), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<ScheduleTriggerResult> StoreTrigger(IOperableTrigger trigger, TriggerConflict onConflict,
        CancellationToken cancellationToken = default) {
        // Both checks run before the lock is taken, so a null trigger or a conflict value rejected
        // by RequireDefined fails without touching the server.
        ArgumentNullException.ThrowIfNull(trigger);
        StoreSession.RequireDefined(onConflict);
        return WriteAsync(session => session.StoreTrigger(trigger, onConflict), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> DeleteTrigger(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        // The single-key delete calls RemoveTrigger with the fixed flags true, false, false. The
        // batch overloads below go through RemoveTriggers instead.
        return WriteAsync(session => session.RemoveTrigger(triggerKey, true, false, false), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<TriggerKey>> DeleteTriggers(IReadOnlyCollection<TriggerKey> triggerKeys, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.RemoveTriggers(triggerKeys), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<TriggerKey>> DeleteTriggers(GroupMatcher<TriggerKey> matcher, CancellationToken cancellationToken = default) {
        // Checked before the lock is taken, as in the job overload.
        ArgumentNullException.ThrowIfNull(matcher);
        return WriteAsync(session => session.RemoveTriggers(matcher), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> ReplaceTrigger(TriggerKey triggerKey, IOperableTrigger trigger, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ReplaceTrigger(triggerKey, trigger), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> UpdateTriggerDetails(TriggerKey triggerKey, TriggerDetailsUpdate update,
        CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.UpdateTriggerDetails(triggerKey, update), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<IOperableTrigger?> GetTrigger(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.GetTrigger(triggerKey));
    }

    /// <inheritdoc />
    public ValueTask<bool> Exists(JobKey jobKey, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.ContainsJob(jobKey));
    }

    /// <inheritdoc />
    public ValueTask<bool> Exists(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.ContainsTrigger(triggerKey));
    }

    /// <inheritdoc />
    public ValueTask<bool> Exists(string calendarName, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.ContainsCalendar(calendarName));
    }

    /// <inheritdoc />
    public ValueTask<TriggerState> GetTriggerState(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        // The only lookup that waits for the cluster lock.
        return ReadLockedAsync(session => session.GetTriggerState(triggerKey), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> ResetTriggerFromErrorState(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ResetTriggerFromErrorState(triggerKey), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<TriggerKey>> ResetTriggersFromErrorState(IReadOnlyCollection<TriggerKey> triggerKeys, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ResetTriggersFromErrorState(triggerKeys), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask AddCalendar(string calendarName, ICalendar calendar, AddCalendarOptions options = default,
        CancellationToken cancellationToken = default) {
        // Both Replace and UpdateTriggers from AddCalendarOptions are passed through to the
        // session.
        return WriteAsync(session => session.AddCalendar(calendarName, calendar, options.Replace, options.UpdateTriggers), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> DeleteCalendar(string calendarName, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.RemoveCalendar(calendarName), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<ICalendar?> GetCalendar(string calendarName, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.GetCalendar(calendarName));
    }

    /// <inheritdoc />
    public ValueTask<PagedResult<JobHeader>> QueryJobs(JobQuery query, CancellationToken cancellationToken = default) {
        // The paged queries below all run without the lock and without the caller's token.
        return ReadAsync(session => session.QueryJobs(query));
    }

    /// <inheritdoc />
    public ValueTask<PagedResult<TriggerHeader>> QueryTriggers(TriggerQuery query, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.QueryTriggers(query));
    }

    /// <inheritdoc />
    public ValueTask<PagedResult<JobGroup>> QueryJobGroups(JobGroupQuery query, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.QueryJobGroups(query));
    }

    /// <inheritdoc />
    public ValueTask<PagedResult<TriggerGroup>> QueryTriggerGroups(TriggerGroupQuery query, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.QueryTriggerGroups(query));
    }

    /// <inheritdoc />
    public ValueTask<PagedResult<string>> QueryCalendarNames(CalendarQuery query, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.QueryCalendarNames(query));
    }

    /// <inheritdoc />
    public ValueTask<PagedResult<FireInstance>> QueryFireInstances(FireInstanceQuery query, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.QueryFireInstances(query));
    }

    /// <inheritdoc />
    public ValueTask<List<IJobDetail?>> GetJobs(IReadOnlyCollection<JobKey> jobKeys, CancellationToken cancellationToken = default) {
        // The null check throws before any session is created.
        ArgumentNullException.ThrowIfNull(jobKeys);
        return ReadAsync(session => session.GetJobs(jobKeys));
    }

    /// <inheritdoc />
    public ValueTask<List<IOperableTrigger?>> GetTriggers(IReadOnlyCollection<TriggerKey> triggerKeys, CancellationToken cancellationToken = default) {
        // Same early null check as GetJobs.
        ArgumentNullException.ThrowIfNull(triggerKeys);
        return ReadAsync(session => session.GetTriggers(triggerKeys));
    }

    /// <inheritdoc />
    public ValueTask<List<IOperableTrigger>> GetTriggersForJob(JobKey jobKey, CancellationToken cancellationToken = default) {
        return ReadAsync(session => session.GetTriggersForJob(jobKey));
    }

    /// <inheritdoc />
    public ValueTask<bool> PauseTrigger(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        // The plain pause overloads forward to their With forms with null details, so every pause
        // path ends in one Record call inside the lock.
        return PauseTriggerWith(triggerKey, null, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> PauseTriggerWith(TriggerKey triggerKey, PauseDetails? details, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.PauseTrigger(triggerKey, Record(details)), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<TriggerKey>> PauseTriggers(IReadOnlyCollection<TriggerKey> triggerKeys, CancellationToken cancellationToken = default) {
        // Forwards with null details, like PauseTrigger.
        return PauseTriggersWith(triggerKeys, null, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<TriggerKey>> PauseTriggersWith(IReadOnlyCollection<TriggerKey> triggerKeys, PauseDetails? details,
        CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.PauseTriggers(triggerKeys, Record(details)), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<string>> PauseTriggerGroups(GroupMatcher<TriggerKey> matcher, CancellationToken cancellationToken = default) {
        return PauseTriggerGroupsWith(matcher, null, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<string>> PauseTriggerGroupsWith(GroupMatcher<TriggerKey> matcher, PauseDetails? details, CancellationToken cancellationToken = default) {
        // Group pauses also record their timestamp inside the locked write.
        return WriteAsync(session => session.PauseTriggerGroups(matcher, Record(details)), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> PauseJob(JobKey jobKey, CancellationToken cancellationToken = default) {
        return PauseJobWith(jobKey, null, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> PauseJobWith(JobKey jobKey, PauseDetails? details, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.PauseJob(jobKey, Record(details)), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<JobKey>> PauseJobs(IReadOnlyCollection<JobKey> jobKeys, CancellationToken cancellationToken = default) {
        return PauseJobsWith(jobKeys, null, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<JobKey>> PauseJobsWith(IReadOnlyCollection<JobKey> jobKeys, PauseDetails? details, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.PauseJobs(jobKeys, Record(details)), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<string>> PauseJobGroups(GroupMatcher<JobKey> matcher, CancellationToken cancellationToken = default) {
        return PauseJobGroupsWith(matcher, null, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<string>> PauseJobGroupsWith(GroupMatcher<JobKey> matcher, PauseDetails? details, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.PauseJobGroups(matcher, Record(details)), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask PauseAll(CancellationToken cancellationToken = default) {
        return PauseAllWith(null, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask PauseAllWith(PauseDetails? details, CancellationToken cancellationToken = default) {
        // Pausing everything is one locked write, with a single timestamp from Record.
        return WriteAsync(session => session.PauseAll(Record(details)), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<PauseInfo> GetTriggerPause(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        // Null keys and group names are rejected before the session read.
        ArgumentNullException.ThrowIfNull(triggerKey);
        return ReadAsync(session => session.GetTriggerPause(triggerKey));
    }

    /// <inheritdoc />
    public ValueTask<PauseInfo> GetTriggerGroupPause(string groupName, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(groupName);
        return ReadAsync(session => session.GetTriggerGroupPause(groupName));
    }

    /// <inheritdoc />
    public ValueTask<PauseInfo> GetJobGroupPause(string groupName, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(groupName);
        return ReadAsync(session => session.GetJobGroupPause(groupName));
    }

    /// <inheritdoc />
    public ValueTask<bool> ResumeTrigger(TriggerKey triggerKey, CancellationToken cancellationToken = default) {
        // Resume calls take no pause details and do not call Record.
        return WriteAsync(session => session.ResumeTrigger(triggerKey), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<TriggerKey>> ResumeTriggers(IReadOnlyCollection<TriggerKey> triggerKeys, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ResumeTriggers(triggerKeys), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<string>> ResumeTriggerGroups(GroupMatcher<TriggerKey> matcher, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ResumeTriggerGroups(matcher), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<bool> ResumeJob(JobKey jobKey, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ResumeJob(jobKey), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<JobKey>> ResumeJobs(IReadOnlyCollection<JobKey> jobKeys, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ResumeJobs(jobKeys), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<string>> ResumeJobGroups(GroupMatcher<JobKey> matcher, CancellationToken cancellationToken = default) {
        return WriteAsync(session => session.ResumeJobGroups(matcher), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask ResumeAll(CancellationToken cancellationToken = default) {
        // Resuming everything is one locked write, matching PauseAllWith.
        return WriteAsync(session => session.ResumeAll(), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<IOperableTrigger>> AcquireNextTriggers(TriggerAcquisitionRequest request, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);
        // Trigger acquisition is a locked write, so it goes through the same lock and commit as
        // every other mutation on any node.
        return WriteAsync(session => session.AcquireNextTriggers(request), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask ReleaseAcquiredTrigger(IOperableTrigger trigger, CancellationToken cancellationToken = default) {
        // Releasing an acquired trigger also goes through the lock and commit.
        return WriteAsync(session => session.ReleaseAcquiredTrigger(trigger), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask<List<TriggerFiredResult>> TriggersFired(IReadOnlyCollection<IOperableTrigger> triggers, CancellationToken cancellationToken = default) {
        // Firing is recorded under the lock; the session's pending events are raised after the
        // commit.
        return WriteAsync(session => session.TriggersFired(triggers), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask UpdateFireInstanceProgress(string fireInstanceId, FireInstanceProgress progress, CancellationToken cancellationToken = default) {
        // Both arguments are checked before the lock is taken.
        ArgumentNullException.ThrowIfNull(fireInstanceId);
        ArgumentNullException.ThrowIfNull(progress);
        return WriteAsync(session => session.UpdateFireInstanceProgress(fireInstanceId, progress), cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask TriggeredJobComplete(IOperableTrigger trigger, IJobDetail jobDetail, SchedulerInstruction triggerInstructionCode,
        CancellationToken cancellationToken = default) {
        // Packs the three arguments into a TriggeredJobCompleteContext and delegates, so both
        // completion entry points reach session.FiringComplete.
        return FiringComplete(new TriggeredJobCompleteContext {
            Trigger = trigger,
            JobDetail = jobDetail,
            Instruction = triggerInstructionCode
        }, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask FiringComplete(TriggeredJobCompleteContext context, CancellationToken cancellationToken = default) {
        // A null context is rejected before the lock is taken.
        ArgumentNullException.ThrowIfNull(context);
        return WriteAsync(session => session.FiringComplete(context), cancellationToken);
    }
}
