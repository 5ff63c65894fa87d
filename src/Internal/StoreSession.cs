/*
 * Serves as a unit of work for a Quartz job store kept in Valkey through StackExchange.Redis. Jobs
 * and triggers are read lazily per key, or in bulk by Prefetch and PrefetchForScheduling, and then
 * changed in memory. Set and hash keys are tracked by TrackedSet and TrackedHash, and the
 * time-ordered trigger index by TimeIndex. The public operations cover acquiring, firing and
 * completing triggers, pausing and resuming, scheduling, removal, paging queries, continuations
 * and cluster node recovery. They only mutate this cached state and queue event signals in
 * Pending. Nothing reaches the database until Commit writes every difference in one transaction
 * guarded by a lock condition.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Triggers;
using Quartz.Extensibility;
using StackExchange.Redis;
using ClusterNode = Quartz.ClusterNode;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
/// Сессия хранилища: tracked-операции накапливаются в памяти и записываются одной
/// <c>MULTI</c>/<c>EXEC</c>-транзакцией, начинающейся с сравнения ключа блокировки со
/// значением владельца.
/// </summary>
/// <remarks>
/// Триггеры и задания читаются из Valkey не более одного раза за сессию; пачкой их
/// подгружает <see cref="Prefetch"/>.
/// </remarks>
internal sealed class StoreSession(IDatabase database, StoreContext context)
{
    /// <summary>
    /// Misfire instruction code given to every recovery trigger built by ScheduleRecoveryTrigger
    /// before its first fire time is computed.
    /// </summary>
    private const int SimpleTriggerFireNow = 1;
    /// <summary>
    /// Misfire instruction code that makes ApplyMisfire return false at once, so a trigger carrying
    /// it is never treated as misfired however late it is.
    /// </summary>
    private const int MisfireIgnorePolicy = -1;
    /// <summary>
    /// Window in milliseconds used by ApplyMisfire. Example: a misfire signalled at 12:00:00.000
    /// and rescheduled to 12:00:00.500 differs by 500 ms, so the old fire time is remembered. A
    /// reschedule to 13:00 is not remembered.
    /// </summary>
    private const double FireNowMisfireDetectionThresholdMs = 2000d;

    /// <summary>
    /// Built once for the type by CreateClaimFactory, so the reflection lookup is not repeated for
    /// each firing that claims an automatic node pin.
    /// </summary>
    private static readonly Func<string, PreferredNode> _claimedBy = CreateClaimFactory();

    private readonly IDatabase _db = database;
    private readonly StoreContext _ctx = context;
    /// <summary>
    /// Created on first use through TimeTriggers. Commit writes the index only when it was created,
    /// so a session that never touches the index adds no index commands.
    /// </summary>
    private TimeIndex? _time;

    /// <summary>
    /// One slot per job key read in this session. A slot whose Value is null means the job is
    /// absent or was deleted here, and its Original tells Commit which of the two applies.
    /// </summary>
    private readonly Dictionary<JobKey, JobSlot> _jobs = [];
    /// <summary>
    /// Trigger counterpart of _jobs. Every trigger lookup, mutation and deletion goes through this
    /// cache, so one TriggerWrapper instance per key is shared by all operations of the session.
    /// </summary>
    private readonly Dictionary<TriggerKey, TriggerSlot> _triggers = [];
    /// <summary>
    /// Keyed by the full database key with ordinal comparison, so each set key maps to exactly one
    /// TrackedSet whose pending changes every accessor sees.
    /// </summary>
    private readonly Dictionary<string, TrackedSet> _sets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TrackedHash> _hashes = new(StringComparer.Ordinal);

    /// <summary>Сигналы рассылщику событий, накопленные до <see cref="Commit"/>.</summary>
    public PendingSignals Pending { get; } = new();

    /// <summary>
    /// Предзагруженные заранее (<see cref="Prefetch"/>) триггеры и задания: первое же обращение
    /// к ним разбирает значение отсюда, не возвращаясь в Valkey.
    /// </summary>
    private readonly Dictionary<TriggerKey, HashEntry[]> _seedTriggers = [];
    /// <summary>
    /// Filled by the prefetch methods and drained by FindJob and FindTrigger, which remove an entry
    /// on first use. A seed holding a null RedisValue or an empty field array still counts as a
    /// read, so an absent key is not fetched again.
    /// </summary>
    private readonly Dictionary<JobKey, RedisValue> _seedJobs = [];

    private StoreKeys Keys => _ctx.Keys;
    /// <summary>
    /// Reads the clock on every access. Two uses within one method, as in ApplyMisfire, can
    /// therefore see slightly different instants.
    /// </summary>
    private DateTimeOffset Now => _ctx.TimeProvider.GetUtcNow();
    private ILogger Logger => _ctx.Logger;
    private TimeSpan MisfireThreshold => _ctx.Options.MisfireThreshold;
    private string InstanceId => _ctx.InstanceId;
    /// <summary>
    /// Lazily creates the index wrapper over the sorted set key. Every index change in the session
    /// goes through this one instance.
    /// </summary>
    private TimeIndex TimeTriggers => _time ??= new TimeIndex(_db, Keys.TimeIndex);

    // ---------------------------------------------------------------- фиксация

    /// <summary>
    /// Записывает всё накопленное одной транзакцией, предваренной сравнением ключа блокировки
    /// с <paramref name="fence"/>: если блокировку за время исполнения отобрали, транзакция
    /// отменяется целиком.
    /// </summary>
    public void Commit(Condition fence, string? releaseLockKey = null)
    {
        // Commands queued on the transaction are only sent by Execute at the end. The discarded
        // tasks are never awaited because nothing here needs their results.
        var transaction = _db.CreateTransaction();
        // The fence is checked by the server before the queued commands run. When it no longer
        // holds, Execute returns false and none of the queued writes take effect.
        transaction.AddCondition(fence);

        var acquired = new List<RedisValue>();
        var released = new List<RedisValue>();

        // Each job is written only when its current JSON differs from the text read at load time.
        // An untouched job normally serializes to the same text and costs no command.
        foreach (var (key, slot) in _jobs)
        {
            // A null Value yields a null json. For a job that never existed and was not added,
            // Original is also null, the ordinal comparison of two nulls is equal, and the slot is
            // skipped.
            var json = slot.Value is null ? null : _ctx.Codec.SerializeJob(slot.Value.JobDetail);
            if (string.Equals(json, slot.Original, StringComparison.Ordinal))
                continue;

            // A null json with a non-null Original means the job was deleted in this session, so
            // its key is deleted. Otherwise the whole JSON replaces the stored string.
            if (json is null)
                _ = transaction.KeyDeleteAsync(Keys.Job(key));
            else
                _ = transaction.StringSetAsync(Keys.Job(key), json);
        }

        // Each trigger slot is checked for three independent differences: membership in the
        // Acquired set, the calendar index, and the trigger record itself.
        foreach (var (key, slot) in _triggers)
        {
            // A deleted trigger gives null json, null calendar and false isAcquired. Commit then
            // removes it from the Acquired set and from its old calendar index when it held either
            // at load time.
            var json = slot.Value is null ? null : SerializeTrigger(slot.Value);
            var calendar = slot.Value?.Trigger.CalendarName;
            var isAcquired = slot.Value?.State == StoredTriggerState.Acquired;

            var member = StoreKeys.Member(key);

            // Only flips are recorded. A trigger loaded Waiting and now Acquired is added, while
            // one loaded Acquired and now released or deleted is removed. Unchanged membership
            // costs nothing.
            if (isAcquired != slot.OriginalAcquired)
                (isAcquired ? acquired : released).Add(member);

            // A calendar change moves the trigger's member from the old calendar's set to the new
            // one. A change to or from no calendar touches only one side.
            if (!string.Equals(calendar, slot.OriginalCalendar, StringComparison.Ordinal))
            {
                if (slot.OriginalCalendar != null)
                    _ = transaction.SetRemoveAsync(Keys.TriggersOfCalendar(slot.OriginalCalendar), member);
                if (calendar != null)
                    _ = transaction.SetAddAsync(Keys.TriggersOfCalendar(calendar), member);
            }

            // A trigger deleted here is removed from the store only when it existed at load time,
            // so a trigger added and removed within the session issues no command.
            if (json is null)
            {
                if (slot.Original != null)
                    _ = transaction.KeyDeleteAsync(Keys.Trigger(key));
            }
            else if (!string.Equals(json, slot.Original, StringComparison.Ordinal))
            {
                // Удаление в той же транзакции отсекает поля, которых в новом состоянии нет.
                _ = transaction.KeyDeleteAsync(Keys.Trigger(key));
                // Original holds the SerializeTrigger form, not the hash fields. Any field added
                // to TriggerFields must also enter SerializeTrigger, or a change to it alone would
                // not be noticed and written.
                _ = transaction.HashSetAsync(Keys.Trigger(key), TriggerFields(slot.Value!));
            }
        }

        // Acquired-set changes of all triggers are sent as one multi-member add and one
        // multi-member remove.
        if (acquired.Count > 0)
            _ = transaction.SetAddAsync(Keys.Acquired, acquired.ToArray());
        if (released.Count > 0)
            _ = transaction.SetRemoveAsync(Keys.Acquired, released.ToArray());

        // Tracked sets and hashes write their own accumulated changes into the same transaction,
        // so they commit or fail together with the job and trigger records.
        foreach (var tracked in _sets.Values)
            tracked.WriteTo(transaction);
        foreach (var tracked in _hashes.Values)
            tracked.WriteTo(transaction);

        _time?.WriteTo(transaction);

        // Deleting the lock key inside the same transaction means the lock is released only when
        // every change is applied along with it.
        if (releaseLockKey != null)
            _ = transaction.KeyDeleteAsync(releaseLockKey);

        // A false result means the fence condition failed and nothing was written. The caller sees
        // this as a JobPersistenceException.
        if (!transaction.Execute())
            throw new JobPersistenceException(
                "Блокировка хранилища планировщика потеряна до записи изменений: операция отменена");
    }

    /// <summary>
    /// Returns the session's single TrackedSet for a key, creating it on first request. Reusing it
    /// keeps reads and pending writes of different accessors consistent.
    /// </summary>
    private TrackedSet Set(string key)
    {
        if (!_sets.TryGetValue(key, out var set))
        {
            set = new TrackedSet(_db, key);
            _sets[key] = set;
        }
        return set;
    }

    /// <summary>
    /// Hash counterpart of Set: one TrackedHash per key for the whole session.
    /// </summary>
    private TrackedHash Hash(string key)
    {
        if (!_hashes.TryGetValue(key, out var hash))
        {
            hash = new TrackedHash(_db, key);
            _hashes[key] = hash;
        }
        return hash;
    }

    // ---------------------------------------------------------------- задания

    private JobWrapper? FindJob(JobKey key)
    {
        // The first lookup of a key fills a slot and caches it. Later lookups in the session
        // return the cached value, including changes made here, without rereading the store.
        if (!_jobs.TryGetValue(key, out var slot))
        {
            // A prefetched value is consumed here, so it is parsed once. Without a seed the job
            // string is read directly from the database.
            var wasSeeded = _seedJobs.Remove(key, out var seeded);
            var json = wasSeeded ? seeded : _db.StringGet(Keys.Job(key));
            slot = new JobSlot();
            // A missing key leaves Value and Original null. That cached empty slot stops repeated
            // reads for an absent job.
            if (json.HasValue)
            {
                slot.Original = json.ToString();
                slot.Value = new JobWrapper(_ctx.Codec.DeserializeJob(slot.Original));
            }
            _jobs[key] = slot;
        }

        return slot.Value;
    }

    private bool JobExists(JobKey key)
    {
        return FindJob(key) is not null;
    }

    /// <summary>
    /// The lookup first ensures the slot exists with its stored Original. Commit can then tell a
    /// replacement of a stored job from a brand-new one.
    /// </summary>
    private void StoreJobWrapper(JobWrapper wrapper)
    {
        var key = wrapper.Key;
        _ = FindJob(key);
        _jobs[key].Value = wrapper;
    }

    /// <summary>
    /// Returns whether the job existed before this call. The slot stays with a null Value so Commit
    /// deletes the stored key.
    /// </summary>
    private bool DropJobWrapper(JobKey key)
    {
        var existed = FindJob(key) is not null;
        _jobs[key].Value = null;
        return existed;
    }

    // ---------------------------------------------------------------- триггеры

    private TriggerWrapper? FindTrigger(TriggerKey key)
    {
        // Same lazy load as FindJob, but the trigger is read as a hash of fields, either from a
        // prefetch seed or with HashGetAll.
        if (!_triggers.TryGetValue(key, out var slot))
        {
            var wasSeeded = _seedTriggers.Remove(key, out var seeded);
            // HashGetAll yields an empty array for a missing key, and prefetch seeds come from the
            // same command, so an empty array marks an absent trigger.
            var fields = wasSeeded ? seeded : _db.HashGetAll(Keys.Trigger(key));
            slot = new TriggerSlot();
            if (fields!.Length > 0)
            {
                slot.Value = ReadTrigger(fields);
                // Original is built by reserializing the parsed wrapper rather than from the raw
                // fields. Commit then compares two strings of the same form.
                slot.Original = SerializeTrigger(slot.Value);
                // The calendar name and acquired flag at load time let Commit update the calendar
                // index and the Acquired set only on change.
                slot.OriginalCalendar = slot.Value.Trigger.CalendarName;
                slot.OriginalAcquired = slot.Value.State == StoredTriggerState.Acquired;
            }
            _triggers[key] = slot;
        }

        return slot.Value;
    }

    private bool TriggerExists(TriggerKey key)
    {
        return FindTrigger(key) != null;
    }

    /// <summary>
    /// Loads the slot before replacing its value so Commit compares against the stored record
    /// rather than treating the trigger as new.
    /// </summary>
    private void StoreTriggerWrapper(TriggerWrapper wrapper)
    {
        var key = wrapper.TriggerKey;
        _ = FindTrigger(key);
        _triggers[key].Value = wrapper;
    }

    /// <summary>
    /// Returns the wrapper that existed before the call, or null. RemoveTrigger uses it to clean
    /// indexes by the old trigger's job and parent.
    /// </summary>
    private TriggerWrapper? DropTriggerWrapper(TriggerKey key)
    {
        var wrapper = FindTrigger(key);
        _triggers[key].Value = null;
        return wrapper;
    }

    /// <summary>
    /// Builds a newline-joined fingerprint of everything TriggerFields writes. It is used only to
    /// detect changes, never stored. Null optional values become empty strings.
    /// </summary>
    private string SerializeTrigger(TriggerWrapper wrapper)
    {
        string[] fields =
        [
            ((int)wrapper.State).ToString(CultureInfo.InvariantCulture),
            StoreCodec.SerializePause(wrapper.Pause),
            StoreCodec.Ticks(wrapper.AcquiredAtUtc),
            wrapper.AcquiredBy ?? string.Empty,
            wrapper.MisfiredFromFireTimeUtc is { } m ? StoreCodec.Ticks(m) : string.Empty,
            wrapper.Trigger.FireInstanceId ?? string.Empty,
            _ctx.Codec.SerializeTrigger(wrapper.Trigger),
        ];
        return string.Join('\n', fields);
    }

    /// <summary>
    /// Запись триггера значением типа Hash: обязательные поля всегда, необязательные —
    /// только когда они заданы.
    /// </summary>
    private HashEntry[] TriggerFields(TriggerWrapper wrapper)
    {
        // The state is stored as its integer value, and acquired-at is written even when it holds
        // the default time. ReadTrigger reads both back.
        var entries = new List<HashEntry>
        {
            new("state", (int)wrapper.State),
            new("acquired-at", StoreCodec.Ticks(wrapper.AcquiredAtUtc)),
            new("trigger", _ctx.Codec.SerializeTrigger(wrapper.Trigger)),
        };

        // Optional fields are left out when unset. Because Commit deletes the key before writing
        // the hash, a field cleared in the session disappears from the store.
        if (wrapper.Pause is not null)
            entries.Add(new HashEntry("pause", StoreCodec.SerializePause(wrapper.Pause)));
        if (wrapper.AcquiredBy is not null)
            entries.Add(new HashEntry("acquired-by", wrapper.AcquiredBy));
        if (wrapper.MisfiredFromFireTimeUtc is { } misfired)
            entries.Add(new HashEntry("misfired-from", StoreCodec.Ticks(misfired)));
        if (wrapper.Trigger.FireInstanceId is { } fireInstanceId)
            entries.Add(new HashEntry("fire-instance-id", fireInstanceId));

        return [.. entries];
    }

    private TriggerWrapper ReadTrigger(HashEntry[] fields)
    {
        // Field names and values are read as strings with ordinal comparison, so lookups below
        // match the exact names TriggerFields writes.
        var byName = fields.ToDictionary(
            entry => entry.Name.ToString(),
            entry => entry.Value.ToString(),
            StringComparer.Ordinal);

        // The trigger and state fields are required. The dictionary indexer throws
        // KeyNotFoundException when either is missing.
        var trigger = _ctx.Codec.DeserializeTrigger(byName["trigger"]);
        // The fire instance id is kept in its own field and set back onto the deserialized
        // trigger, since the trigger JSON is produced from the trigger codec alone.
        if (byName.TryGetValue("fire-instance-id", out var fireInstanceId))
            trigger.FireInstanceId = fireInstanceId;

        // Absent optional fields give a null pause, a null acquiring node, a null misfire origin,
        // and a default acquired-at time.
        return new TriggerWrapper(trigger)
        {
            State = (StoredTriggerState)int.Parse(byName["state"], CultureInfo.InvariantCulture),
            Pause = byName.TryGetValue("pause", out var pause) ? StoreCodec.DeserializePause(pause) : null,
            AcquiredAtUtc = byName.TryGetValue("acquired-at", out var at)
                ? StoreCodec.FromTicks(at)
                : default,
            AcquiredBy = byName.GetValueOrDefault("acquired-by"),
            MisfiredFromFireTimeUtc = byName.TryGetValue("misfired-from", out var m)
                ? StoreCodec.FromTicks(m)
                : null,
        };
    }

    // ---------------------------------------------------------------- множества

    private TrackedSet JobNamesInGroup(string group) => Set(Keys.JobGroup(group));
    /// <summary>
    /// These accessors name store keys through StoreKeys and always return the session's shared
    /// tracked instance, so membership tests and edits elsewhere see each other's pending changes.
    /// </summary>
    private TrackedSet JobGroupNames => Set(Keys.JobGroups);
    private TrackedSet TriggerKeysInGroup(string group) => Set(Keys.TriggerGroup(group));
    private TrackedSet TriggerGroupNames => Set(Keys.TriggerGroups);
    private TrackedSet TriggerKeysOfJob(JobKey jobKey) => Set(Keys.TriggersOfJob(jobKey));
    private TrackedSet BlockedJobs => Set(Keys.BlockedJobs);
    private TrackedSet ResumedJobsInPausedGroups => Set(Keys.ResumedJobs);
    private TrackedSet ExecutingTriggers => Set(Keys.ExecutingTriggers);
    /// <summary>
    /// The paused group hashes map a group name to a serialized PauseInfo. The presence of a field
    /// alone marks the group as paused.
    /// </summary>
    private TrackedHash PausedTriggerGroups => Hash(Keys.PausedTriggerGroups);
    private TrackedHash PausedJobGroups => Hash(Keys.PausedJobGroups);
    private TrackedHash CalendarsByName => Hash(Keys.Calendars);
    /// <summary>
    /// Per-trigger hash mapping a fire instance id to a serialized FireInstanceEntry. A trigger
    /// appears in ExecutingTriggers while this hash has entries.
    /// </summary>
    private TrackedHash Executions(TriggerKey key) => Hash(Keys.Executions(key));
    /// <summary>
    /// Maps a trigger member to text of the form "count|ticks". RecordFireFailure maintains it and
    /// ClearFireFailures drops it.
    /// </summary>
    private TrackedHash FireFailures => Hash(Keys.FireFailures);
    private TrackedSet ContinuationsOf(TriggerKey parent) => Set(Keys.Continuations(parent));

    /// <summary>
    /// Tests membership in the executing-trigger set and does not load the trigger's executions
    /// hash.
    /// </summary>
    private bool HasExecution(TriggerKey key) => ExecutingTriggers.Contains(StoreKeys.Member(key));

    private List<JobKey> JobKeysInGroup(string group) =>
        [.. JobNamesInGroup(group).Snapshot().Select(StoreKeys.ParseJobKey)];

    private List<TriggerKey> GetTriggerKeysForJob(JobKey jobKey) =>
        [.. TriggerKeysOfJob(jobKey).Snapshot().Select(StoreKeys.ParseTriggerKey)];

    /// <summary>
    /// Member entries whose trigger record is missing are skipped, so the result holds only
    /// triggers that exist as this session sees them.
    /// </summary>
    private List<TriggerWrapper> GetTriggerWrappersForJob(JobKey jobKey)
    {
        var triggers = new List<TriggerWrapper>();
        foreach (var triggerKey in GetTriggerKeysForJob(jobKey))
        {
            var wrapper = FindTrigger(triggerKey);
            if (wrapper is not null)
                triggers.Add(wrapper);
        }
        return triggers;
    }

    private List<TriggerWrapper> GetTriggerWrappersForCalendar(string calendarName)
    {
        var triggers = new List<TriggerWrapper>();
        // The calendar index is read directly from the database, so it reflects committed
        // membership. Each entry is then checked against the trigger as this session holds it.
        foreach (var value in _db.SetMembers(Keys.TriggersOfCalendar(calendarName)))
        {
            var wrapper = FindTrigger(StoreKeys.ParseTriggerKey(value.ToString()));
            // Идентификатор в индексе может устареть — сверяем по самой записи триггера.
            if (wrapper is not null && string.Equals(
                wrapper.Trigger.CalendarName, calendarName, StringComparison.Ordinal))
                triggers.Add(wrapper);
        }
        return triggers;
    }

    private List<string> AllTriggerGroupNames()
    {
        return TriggerGroupNames.Snapshot();
    }

    private List<string> AllJobGroupNames()
    {
        return JobGroupNames.Snapshot();
    }

    /// <summary>
    /// A version 7 GUID formatted as 32 hex digits without hyphens, used to tell one acquisition of
    /// a trigger from the next.
    /// </summary>
    private static string NewFireInstanceId() => Guid.CreateVersion7().ToString("N");

    /// <summary>
    /// Применяет детекцию пропусков к триггеру, дошедшему до своего времени. Возвращает
    /// <c>false</c>, если пропуска нет или время следующего срабатывания не изменилось.
    /// </summary>
    private bool ApplyMisfire(TriggerWrapper tw)
    {
        // Triggers using the ignore policy never count as misfired here.
        if (tw.Trigger.MisfireInstructionCode == MisfireIgnorePolicy)
            return false;

        // The cutoff is now minus the threshold. Example: with a 60 s threshold at 12:00:00, a
        // trigger due at 11:59:30 is not misfired, while one due at 11:58:00 is.
        var now = Now;
        if (MisfireThreshold > TimeSpan.Zero)
            now = now.AddTicks(-1 * MisfireThreshold.Ticks);

        var nextFireTimeUtc = tw.Trigger.NextFireTimeUtc;
        // No next fire time, or one after the cutoff, means no misfire and no change.
        if (nextFireTimeUtc == null || nextFireTimeUtc > now)
            return false;

        // A calendar name with no stored calendar gives a null calendar, and the update below runs
        // without one.
        ICalendar? cal = null;
        if (tw.Trigger.CalendarName != null)
            cal = FindCalendar(tw.Trigger.CalendarName);

        // Пропуск фиксируется копией триггера до обновления его времени.
        Pending.RecordMisfire(tw.Trigger.Clone());

        // The retry attempt is reset because the misfire update starts a fresh firing.
        var oldNextFireTime = nextFireTimeUtc;
        var signaledMisfireTimeUtc = Now;
        tw.Trigger.UpdateAfterMisfire(cal);
        tw.Trigger.RetryAttempt = 0;

        var newNextFireTime = tw.Trigger.NextFireTimeUtc;
        // Example: the old time 11:58:00 moved to within 2000 ms of the signal time records
        // 11:58:00 as the origin. TriggersFired later reports it as the scheduled fire time.
        if (oldNextFireTime != null && newNextFireTime != null && oldNextFireTime.Value != newNextFireTime.Value)
        {
            // Перенос почти на текущий момент (FireNow) запоминает пропущенное время срабатывания.
            var diff = Math.Abs((newNextFireTime.Value - signaledMisfireTimeUtc).TotalMilliseconds);
            if (diff < FireNowMisfireDetectionThresholdMs)
            {
                tw.MisfiredFromFireTimeUtc = oldNextFireTime;
            }
        }

        // With no fire time left after the update, the trigger becomes Complete, is signalled as
        // finalized and leaves the index, and the method returns true.
        if (newNextFireTime == null)
        {
            tw.State = StoredTriggerState.Complete;
            Pending.RecordFinalized(tw.Trigger);
            TimeRemove(tw);
        }
        else if (nextFireTimeUtc.Value == newNextFireTime.Value)
        {
            // An unchanged fire time returns false, but the misfire signal recorded above stays
            // queued.
            return false;
        }
        // True tells callers that the fire time or state changed. They must re-index the trigger
        // or act on its new state.
        return true;
    }

    // -------------------------------------------------------------- планировщик

    /// <summary>
    /// Выбирает триггеры, готовые к срабатыванию, и резервирует их за этим узлом.
    /// </summary>
    public List<IOperableTrigger> AcquireNextTriggers(TriggerAcquisitionRequest request)
    {
        // Acquisition repeatedly takes the earliest index entry, checks it, and either reserves
        // the trigger or sets it aside until the loop ends.
        ArgumentNullException.ThrowIfNull(request);

        var triggers = new List<IOperableTrigger>();

        // Preload reads a window of earliest members. Example: MaxCount 1 reads 16, MaxCount 10
        // reads 20, and MaxCount 200 is capped at 256.
        var members = TimeTriggers.Preload(Math.Clamp(request.MaxCount * 2, 16, 256));
        if (members.Count == 0)
            return triggers;

        var candidates = members.Select(StoreKeys.ParseTriggerKey).ToList();
        // Кандидаты и их задания читаются одним конвейером.
        Prefetch(candidates, [], lean: true);
        PrefetchJobsOf(candidates, lean: true);

        HashSet<JobKey>? acquiredJobKeysForNoConcurrentExec = null;
        HashSet<string>? deferred = null;

        var noLaterThan = request.NoLaterThan;
        // Execution limit slots start from counts of triggers already acquired or executing on any
        // node, so limits cover the whole cluster and not just this pass.
        var trigExecLimits = request.ExecutionLimits?.CreateSlots(CollectInFlightExecutionGroups());

        var excludedTypes = request.ExcludedJobTypeNames;
        var excludedTypeSet = excludedTypes is { Count: > 0 }
            ? new HashSet<string>(excludedTypes, StringComparer.Ordinal)
            : null;

        // One instant is stamped on every trigger acquired in this pass.
        var now = Now;
        // Кандидаты берутся из отсортированного индекса: первым всегда тот, что раньше всех
        // по времени и по приоритету.
        while (true)
        {
            // Each iteration removes the earliest member from the index before deciding, so the
            // loop always moves forward and ends when the index is empty or a stop condition hits.
            var member = TimeTriggers.Min();
            if (member == null)
                break;

            var tw = FindTrigger(StoreKeys.ParseTriggerKey(member));
            if (tw == null)
            {
                // Запись индекса без триггера удаляется, чтобы не мешать поиску.
                TimeTriggers.Remove(member);
                continue;
            }

            // The trigger leaves the index first. A path that continues without TimeAdd, such as a
            // missing job or no fire time, leaves it out of the index.
            TimeRemove(tw);

            var nextFireTime = tw.Trigger.NextFireTimeUtc;
            if (nextFireTime == null)
                continue;

            // A misfired trigger is re-indexed at its new time and the loop goes on. Because Min
            // reads the same index, it can be picked up again in this pass.
            if (ApplyMisfire(tw))
            {
                if (tw.Trigger.NextFireTimeUtc != null)
                    TimeAdd(tw);
                continue;
            }

            // The index is ordered by time, so the first trigger past the limit ends the search.
            // It is put back first.
            if (nextFireTime > noLaterThan)
            {
                TimeAdd(tw);
                break;
            }

            var jobKey = tw.JobKey;
            var jobWrapper = FindJob(jobKey);
            // The trigger is not re-added to the index here, so it stays out of the time index
            // while its stored state is left unchanged.
            if (jobWrapper == null)
            {
                // Триггер ссылается на отсутствующее задание: это обычно означает, что
                // связанное задание было удалено без удаления триггеров.
                Logger.LogWarning("Триггер {TriggerKey} пропущен: задание {JobKey} не найдено", tw.TriggerKey, jobKey);
                continue;
            }

            var jobDetail = jobWrapper.JobDetail;

            // Triggers pinned to another live node are deferred rather than dropped, so they
            // return to the index after the loop.
            if (!CanAcquire(tw.Trigger))
            {
                deferred ??= [];
                deferred.Add(StoreKeys.Member(tw.TriggerKey));
                continue;
            }

            if (excludedTypeSet != null
                && excludedTypeSet.Contains(JobTypeName(jobDetail)))
            {
                deferred ??= [];
                deferred.Add(StoreKeys.Member(tw.TriggerKey));
                continue;
            }

            // Only the first trigger of a job that disallows concurrency is taken in one pass.
            // Later ones in the same pass are deferred.
            if (jobDetail.ConcurrentExecutionDisallowed)
            {
                acquiredJobKeysForNoConcurrentExec ??= [];
                if (!acquiredJobKeysForNoConcurrentExec.Add(jobKey))
                {
                    // Другой триггер этого задания уже зарезервирован в этом проходе:
                    // триггер вернётся в очередь после цикла.
                    deferred ??= [];
                    deferred.Add(StoreKeys.Member(tw.TriggerKey));
                    continue;
                }
            }

            // TryTake consumes one slot for the trigger's execution group and trigger group. A
            // full group defers the trigger.
            if (trigExecLimits != null
                && !trigExecLimits.TryTake(tw.Trigger.ExecutionGroup, tw.TriggerKey.Group))
            {
                deferred ??= [];
                deferred.Add(StoreKeys.Member(tw.TriggerKey));
                continue;
            }

            // The state flip makes Commit add the trigger to the Acquired set. The new fire
            // instance id lets later calls reject stale copies of an earlier acquisition.
            tw.State = StoredTriggerState.Acquired;
            tw.Trigger.FireInstanceId = NewFireInstanceId();
            tw.AcquiredAtUtc = now;
            tw.AcquiredBy = InstanceId;

            // Callers get a clone, so their later changes do not alter the stored wrapper before
            // TriggersFired.
            triggers.Add((IOperableTrigger)tw.Trigger.Clone());

            if (triggers.Count == request.MaxCount)
                break;

            // After the first acquisition the window narrows. Example: fire time 12:00:05, now
            // 12:00:00 and a TimeWindow of 2 s give a new limit of 12:00:07.
            if (triggers.Count == 1)
            {
                var currentTime = Now;
                var fireTime = nextFireTime.GetValueOrDefault();
                var nextTime = currentTime > fireTime ? currentTime : fireTime;
                noLaterThan = nextTime + request.TimeWindow;
            }
        }

        // Deferred triggers return to the index only after the loop. Re-adding them inside it
        // would make Min return the same trigger again and again.
        if (deferred != null)
        {
            foreach (var value in deferred)
            {
                var wrapper = FindTrigger(StoreKeys.ParseTriggerKey(value));
                if (wrapper != null)
                    TimeAdd(wrapper);
            }
        }

        return triggers;
    }

    public void ReleaseAcquiredTrigger(IOperableTrigger trigger)
    {
        // The execution entry recorded under this fire instance id is dropped first, whatever the
        // trigger's current state.
        ReleaseExecution(trigger.Key, trigger.FireInstanceId!);

        var tw = FindTrigger(trigger.Key);
        // Only a trigger still Acquired by this acquisition (same fire instance id) goes back to
        // Waiting. A trigger paused, completed or acquired again meanwhile keeps its state.
        if (tw != null && tw.State == StoredTriggerState.Acquired
            && tw.Trigger.FireInstanceId == trigger.FireInstanceId)
        {
            // The trigger returns to Waiting and its acquiring node is cleared. It is re-indexed
            // at its current next fire time.
            tw.State = StoredTriggerState.Waiting;
            tw.AcquiredBy = null;
            TimeAdd(tw);
        }
    }

    public List<TriggerFiredResult> TriggersFired(IReadOnlyCollection<IOperableTrigger> triggers)
    {
        var results = new List<TriggerFiredResult>(triggers.Count);
        // Triggers and their jobs are loaded in full mode, since firing also touches executions,
        // failures and group sets.
        Prefetch([.. triggers.Select(trigger => trigger.Key)], [.. triggers.Select(trigger => trigger.JobKey)]);

        foreach (var trigger in triggers)
        {
            var tw = FindTrigger(trigger.Key);

            // Срабатывание не имеет смысла, если во время выбора триггер удалили
            // или сняли с резервирования.
            if (tw == null)
            {
                results.Add(TriggerFiredResult.NotFired);
                continue;
            }
            // A trigger that was paused, released or recovered after acquisition is no longer
            // Acquired, and one acquired again since has another fire instance id; neither fires.
            if (tw.State != StoredTriggerState.Acquired || tw.Trigger.FireInstanceId != trigger.FireInstanceId)
            {
                results.Add(TriggerFiredResult.NotFired);
                continue;
            }

            // A calendar that no longer exists declines the firing and leaves the stored trigger
            // as it is.
            ICalendar? calendar = null;
            if (tw.Trigger.CalendarName != null)
            {
                calendar = FindCalendar(tw.Trigger.CalendarName);
                if (calendar == null)
                {
                    Logger.LogWarning(
                        "Триггер {TriggerKey} ссылается на отсутствующий календарь {CalendarName}",
                        tw.Trigger.Key,
                        tw.Trigger.CalendarName);
                    results.Add(TriggerFiredResult.NotFired);
                    continue;
                }
            }

            var jw = FindJob(trigger.JobKey);
            if (jw == null)
            {
                results.Add(TriggerFiredResult.NotFired);
                continue;
            }

            var policy = tw.Trigger.OverlapPolicy;
            List<string>? supersededFireInstanceIds = null;
            var skipForOverlap = false;
            // Overlap handling applies only to a first attempt of a job that allows concurrent
            // runs, and only while the trigger has a recorded execution. Skip declines the firing.
            // CancelPrevious lets it run and reports this node's executions it replaces; while one
            // runs on another node, the trigger is held back as BufferOne holds it, out of the
            // index as Blocked until ReleaseOverlapBlock, and declined.
            if ((policy == OverlapPolicy.Skip || policy == OverlapPolicy.CancelPrevious)
                && trigger.RetryAttempt == 0
                && !jw.JobDetail.ConcurrentExecutionDisallowed
                && HasExecution(tw.TriggerKey))
            {
                if (policy == OverlapPolicy.Skip)
                    skipForOverlap = true;
                else
                {
                    // Исполнения этого узла, которые вытесняет это срабатывание.
                    var executions = Executions(tw.TriggerKey).All();
                    // Only executions recorded by this node are listed as superseded. An execution
                    // belonging to another node cannot be superseded from here.
                    supersededFireInstanceIds = [.. executions.Where(execution => StoreCodec.DeserializeFireInstance(execution.Value)
                        .SchedulerInstanceId == InstanceId).Select(execution => execution.Key)];
                    // Example: two executions with one on this node give one superseded id out of
                    // two. The count is smaller, so the trigger is held back as Blocked and the
                    // firing is declined.
                    if (supersededFireInstanceIds.Count < executions.Count)
                    {
                        tw.State = StoredTriggerState.Blocked;
                        tw.AcquiredBy = null;
                        TimeRemove(tw);
                        results.Add(TriggerFiredResult.Declined);
                        continue;
                    }
                }
            }

            // A pre-firing copy is kept when a calendar is involved or the trigger type is not a
            // built-in one. FailFire puts this copy back, and with no copy it keeps the current
            // trigger.
            var unfired = calendar != null || !IsQuartzTrigger(tw.Trigger)
                ? (IOperableTrigger)tw.Trigger.Clone()
                : null;
            var prevFiredTime = trigger.PreviousFireTimeUtc;
            DateTimeOffset? misfiredFromFireTime;
            DateTimeOffset? prevNextFireTime;

            try
            {
                // Skipping runs inside the try, so an exception while advancing a skipped trigger
                // is handled by FailFire like any other firing error.
                if (skipForOverlap)
                {
                    SkipOverlappingFiring(tw, calendar);
                    ClearFireFailures(tw.TriggerKey);
                    results.Add(TriggerFiredResult.Declined);
                    continue;
                }

                // The remembered misfire origin is used for this firing only and cleared so a
                // later firing does not report it again.
                misfiredFromFireTime = tw.MisfiredFromFireTimeUtc;
                tw.MisfiredFromFireTimeUtc = null;

                TimeRemove(tw);

                // Captured before Triggered advances the copy. The value is stored in the
                // execution entry recorded below.
                prevNextFireTime = trigger.NextFireTimeUtc;
                // The stored trigger and the caller's copy are advanced the same way so they stay
                // in step. The retry path needs both to be TriggerBase, and otherwise a normal
                // Triggered is used.
                if (trigger.RetryAttempt > 0 && tw.Trigger is TriggerBase triggerImpl && trigger is TriggerBase newTriggerImpl)
                {
                    triggerImpl.RetryFired(calendar);
                    newTriggerImpl.RetryFired(calendar);
                }
                else
                {
                    tw.Trigger.Triggered(calendar);
                    trigger.Triggered(calendar);
                }
            }
            catch (Exception ex)
            {
                results.Add(FailFire(tw, unfired, ex));
                continue;
            }

            // The trigger leaves Acquired here, and the blocks below may move it further. This
            // transition is what makes Commit drop it from the Acquired set.
            tw.State = StoredTriggerState.Waiting;
            tw.AcquiredBy = null;
            var mutableJobDetail = jw.JobDetail.Clone();
            var bundle = new TriggerFiredBundle
            {
                JobDetail = mutableJobDetail,
                Trigger = trigger,
                Calendar = calendar,
                Recovering = tw.TriggerKey.Group == SchedulerConstants.DefaultRecoveryGroup,
                FireTimeUtc = Now,
                ScheduledFireTimeUtc = misfiredFromFireTime ?? trigger.PreviousFireTimeUtc,
                PreviousFireTimeUtc = prevFiredTime,
                NextFireTimeUtc = trigger.NextFireTimeUtc,
                SupersededFireInstanceIds = supersededFireInstanceIds
            };

            // Автоматическое закрепление за узлом переходит к узлу, взявшему срабатывание.
            ClaimPinForFiring(tw, trigger);

            // For a job that disallows concurrency, every trigger of the job leaves the time index
            // until FiringComplete. Waiting, and Acquired by any node, become Blocked, so no other
            // firing of the job starts; Paused becomes PausedBlocked.
            if (mutableJobDetail.ConcurrentExecutionDisallowed)
            {
                // Все триггеры задания блокируются до завершения исполнения.
                foreach (var blockedTw in GetTriggerWrappersForJob(mutableJobDetail.Key))
                {
                    if (blockedTw.State is StoredTriggerState.Waiting or StoredTriggerState.Acquired)
                    {
                        blockedTw.State = StoredTriggerState.Blocked;
                        blockedTw.AcquiredBy = null;
                    }
                    if (blockedTw.State == StoredTriggerState.Paused)
                        blockedTw.State = StoredTriggerState.PausedBlocked;
                    TimeRemove(blockedTw);
                }
                BlockedJobs.Add(StoreKeys.Member(mutableJobDetail.Key));
            }
            else
            {
                // A finished trigger (no next fire time) is not re-indexed. With BufferOne the trigger
                // stays out of the index as Blocked until ReleaseOverlapBlock.
                if (tw.Trigger.NextFireTimeUtc != null)
                {
                    // При политике BufferOne триггер ждёт завершения текущего исполнения.
                    if (policy == OverlapPolicy.BufferOne)
                        tw.State = StoredTriggerState.Blocked;
                    else
                        TimeAdd(tw);
                }
            }

            // The trigger is marked executing and its entry is keyed by the fire instance id.
            // FiringComplete and node recovery later release the entry by that id.
            ExecutingTriggers.Add(StoreKeys.Member(tw.TriggerKey));
            Executions(tw.TriggerKey).Set(
                trigger.FireInstanceId!,
                StoreCodec.SerializeFireInstance(new FireInstanceEntry(
                    mutableJobDetail.Key, bundle.FireTimeUtc, prevNextFireTime, trigger.ExecutionGroup,
                    InstanceId, Progress: null, ProgressMessage: null)));
            // A successful firing resets the consecutive-failure count.
            ClearFireFailures(tw.TriggerKey);

            results.Add(TriggerFiredResult.Fired(bundle));
        }

        return results;
    }

    /// <summary>
    /// Фиксирует ошибку срабатывания: возвращает триггеру состояние до срабатывания и после
    /// заданного числа ошибок подряд переводит его в состояние Error.
    /// </summary>
    private TriggerFiredResult FailFire(TriggerWrapper tw,
        IOperableTrigger? unfired, Exception exception)
    {
        // The pre-firing copy replaces the partly advanced trigger, so the next attempt starts
        // from the same fire time.
        if (unfired != null)
            tw.Trigger = unfired;

        Logger.LogError(exception, "Срабатывание триггера {TriggerKey} завершилось ошибкой", tw.TriggerKey);

        // A zero or negative limit turns off counting, and a failing trigger is never moved to
        // Error by this path.
        if (_ctx.Options.MaxConsecutiveFireFailures > 0)
        {
            // Failures are counted per previous fire time. Example: with a limit of 3, the third
            // failure for the same fire time clears the count, sets Error and signals it.
            var failures = RecordFireFailure(tw.TriggerKey, tw.Trigger.PreviousFireTimeUtc);
            if (failures >= _ctx.Options.MaxConsecutiveFireFailures)
            {
                ClearFireFailures(tw.TriggerKey);
                tw.State = StoredTriggerState.Error;
                Logger.LogError(
                    "Триггер {TriggerKey} переведён в состояние Error: {Failures} срабатываний подряд завершились ошибкой",
                    tw.TriggerKey, failures);
                Pending.RecordTriggerInError(tw.TriggerKey);
            }
        }

        return TriggerFiredResult.Failed(exception);
    }

    /// <summary>
    /// Возвращает число ошибок подряд для одного и того же предыдущего срабатывания: значение
    /// хранится как «число|время предыдущего срабатывания», при другом времени счёт
    /// начинается заново.
    /// </summary>
    private int RecordFireFailure(TriggerKey triggerKey, DateTimeOffset? previousFireTimeUtc)
    {
        // A missing previous fire time is stored as an empty string, so such failures still count
        // against one another.
        var member = StoreKeys.Member(triggerKey);
        var firedAt = previousFireTimeUtc is { } fired ? StoreCodec.Ticks(fired) : string.Empty;

        var count = 1;
        var stored = FireFailures.Get(member);
        if (stored != null)
        {
            // Example: stored "2|T" with firedAt T gives 3 and stores "3|T". A different time, or
            // text not split into exactly two parts, restarts the count at 1.
            var parts = stored.Split('|');
            if (parts.Length == 2 && string.Equals(parts[1], firedAt, StringComparison.Ordinal))
                count = int.Parse(parts[0], CultureInfo.InvariantCulture) + 1;
        }

        FireFailures.Set(member, count.ToString(CultureInfo.InvariantCulture) + '|' + firedAt);
        return count;
    }

    private void ClearFireFailures(TriggerKey triggerKey) =>
        FireFailures.Remove(StoreKeys.Member(triggerKey));

    /// <summary>
    /// Встроенные типы триггеров Quartz. Проверка на точные типы, не через <c>is</c>:
    /// производный тип может нести собственное состояние.
    /// </summary>
    private static bool IsQuartzTrigger(IOperableTrigger trigger)
    {
        // Exact type checks decide whether FireFail needs a pre-firing copy: only these five types
        // can be fired without one when no calendar is used.
        var type = trigger.GetType();
        return type == typeof(CronTriggerImpl)
            || type == typeof(SimpleTriggerImpl)
            || type == typeof(CalendarIntervalTriggerImpl)
            || type == typeof(DailyTimeIntervalTriggerImpl)
            || type == typeof(RecurrenceTriggerImpl);
    }

    /// <summary>
    /// Обновляет прогресс исполнения, найденного по идентификатору срабатывания.
    /// </summary>
    public void UpdateFireInstanceProgress(string fireInstanceId, FireInstanceProgress progress)
    {
        // The owning trigger is not known, so each executing trigger's executions hash is searched
        // until the id is found. An unknown id changes nothing.
        foreach (var triggerValue in ExecutingTriggers.Snapshot())
        {
            var executions = Executions(StoreKeys.ParseTriggerKey(triggerValue));
            var value = executions.Get(fireInstanceId);
            if (value != null)
            {
                // Only the progress fields change, and the message is cut to the maximum length by
                // Truncate.
                var entry = StoreCodec.DeserializeFireInstance(value) with
                {
                    Progress = progress.Percent,
                    ProgressMessage = Truncate(progress.Message, FireInstanceProgress.MaxMessageLength),
                };
                executions.Set(fireInstanceId, StoreCodec.SerializeFireInstance(entry));
                return;
            }
        }
    }

    public void FiringComplete(TriggeredJobCompleteContext context)
    {
        var trigger = context.Trigger;
        var jobDetail = context.JobDetail;
        var instCode = context.Instruction;

        // Loads the trigger and job in full mode before any lookup, because completion edits
        // executions, blocked flags and continuations.
        Prefetch([trigger.Key], [jobDetail.Key]);

        var jobWrapper = FindJob(jobDetail.Key);

        if (jobWrapper != null)
        {
            var jobDetailStored = jobWrapper.JobDetail;
            // The flag is read from the completing job detail. When it is set, the stored job
            // takes a copy of the data map the run left behind.
            if (jobDetail.PersistJobDataAfterExecution)
            {
                var clonedJobDataMap = QuartzInternals.CloneMap(jobDetail.JobDataMap);
                jobDetailStored = jobDetailStored.WithJobData(clonedJobDataMap);
                jobWrapper.JobDetail = jobDetailStored;
            }

            // The stored job's flag decides unblocking. It matches the flag that blocked the job
            // in TriggersFired unless the job was replaced meanwhile.
            if (jobDetailStored.ConcurrentExecutionDisallowed)
            {
                // Задание больше не заблокировано
                BlockedJobs.Remove(StoreKeys.Member(jobDetailStored.Key));

                // Триггерам задания можно вновь встать в очередь
                List<TriggerKey>? misfiredTriggers = null;

                foreach (var tw in GetTriggerWrappersForJob(jobDetailStored.Key))
                {
                    // Each Blocked trigger returns to Waiting and gets a misfire check. If that
                    // completes it, it is collected for removal and not re-indexed.
                    if (tw.State == StoredTriggerState.Blocked)
                    {
                        tw.State = StoredTriggerState.Waiting;

                        ApplyMisfire(tw);

                        if (tw.State == StoredTriggerState.Waiting)
                        {
                            TimeAdd(tw);
                        }
                        else
                        {
                            (misfiredTriggers ??= []).Add(tw.TriggerKey);
                        }
                    }
                    else if (tw.State == StoredTriggerState.PausedBlocked)
                    {
                        // A trigger paused while blocked keeps its pause and becomes plain Paused.
                        tw.State = StoredTriggerState.Paused;
                    }
                }

                // Удаляем триггеры, завершённые из-за пропуска
                if (misfiredTriggers != null)
                {
                    foreach (var triggerKey in misfiredTriggers)
                    {
                        // Removal passes true for orphan cleanup, so a non-durable job losing its
                        // last trigger here is deleted too.
                        RemoveTrigger(triggerKey, true, false, false);
                    }
                }

                Pending.RecordSchedulingChange();
            }
        }
        else
        {
            // job was deleted during execution -- ignore if not found.
            BlockedJobs.Remove(StoreKeys.Member(jobDetail.Key));
        }

        // Триггер с политикой BufferOne или CancelPrevious ждал завершения этого исполнения.
        if (trigger.OverlapPolicy is OverlapPolicy.BufferOne or OverlapPolicy.CancelPrevious
            && !jobDetail.ConcurrentExecutionDisallowed)
        {
            // Non-concurrent jobs were unblocked above. BufferOne and CancelPrevious only need
            // releasing for jobs that allow concurrent runs.
            ReleaseOverlapBlock(trigger.Key);
        }

        // A firing that asks for a retry has not reached its final outcome, so its continuations
        // keep waiting.
        if (context.Instruction != SchedulerInstruction.RetryTrigger)
            SettleContinuations(trigger.Key, context.Outcome);

        // Запись об исполнении снимается по идентификатору этого срабатывания.
        ReleaseExecution(trigger.Key, trigger.FireInstanceId!);

        // The trigger is read after the continuation and execution steps, because those steps can
        // change or remove other triggers.
        var tw2 = FindTrigger(trigger.Key);

        // Триггер могли удалить во время выполнения.
        if (tw2 == null)
            return;

        // A firing whose completion reset its retry attempt (RetryAttemptCleared) clears the
        // stored count, unless it asks for a retry; another firing leaves a queued retry alone.
        if (QuartzInternals.RetryAttemptCleared(trigger) && tw2.Trigger.RetryAttempt > 0
            && instCode != SchedulerInstruction.RetryTrigger)
        {
            tw2.Trigger.RetryAttempt = 0;
        }

        // When the completing copy has no next fire time, the stored trigger is deleted only if it
        // also has none. A reschedule during the run keeps it.
        if (instCode == SchedulerInstruction.DeleteTrigger)
        {
            if (trigger.NextFireTimeUtc == null)
            {
                // double check for possible reschedule within job 
                // execution, which would cancel the need to delete
                if (tw2.Trigger.NextFireTimeUtc == null)
                {
                    RemoveTrigger(trigger.Key, true, false, false);
                }
            }
            else
            {
                RemoveTrigger(trigger.Key, true, false, false);
                Pending.RecordSchedulingChange();
            }
        }
        else if (instCode == SchedulerInstruction.SetTriggerComplete)
        {
            // Complete triggers stay stored but leave the index.
            tw2.State = StoredTriggerState.Complete;
            TimeRemove(tw2);
            Pending.RecordSchedulingChange();
        }
        else if (instCode == SchedulerInstruction.SetTriggerError)
        {
            Logger.LogInformation("Триггер {TriggerKey} переведён в состояние Error", trigger.Key);
            tw2.State = StoredTriggerState.Error;
            Pending.RecordSchedulingChange();
            Pending.RecordTriggerInError(trigger.Key);
        }
        else if (instCode == SchedulerInstruction.SetAllJobTriggersError)
        {
            Logger.LogInformation("Все триггеры задания {JobKey} переведены в состояние Error", trigger.JobKey);
            // SetAllTriggersOfJobToState leaves Awaiting continuations untouched.
            SetAllTriggersOfJobToState(trigger.JobKey, StoredTriggerState.Error);
            Pending.RecordSchedulingChange();
            Pending.RecordTriggersInError(trigger.JobKey);
        }
        else if (instCode == SchedulerInstruction.SetAllJobTriggersComplete)
        {
            SetAllTriggersOfJobToState(trigger.JobKey, StoredTriggerState.Complete);
            Pending.RecordSchedulingChange();
        }
        else if (instCode == SchedulerInstruction.RetryTrigger)
        {
            // The retry reuses the completing copy's next fire time and attempt number. The
            // trigger is indexed only when its groups are not paused.
            TimeRemove(tw2);

            tw2.Trigger.NextFireTimeUtc = trigger.NextFireTimeUtc;
            tw2.Trigger.RetryAttempt = trigger.RetryAttempt;

            tw2.State = IsTriggerGroupPaused(tw2)
                ? StoredTriggerState.Paused
                : StoredTriggerState.Waiting;
            if (tw2.State == StoredTriggerState.Waiting)
            {
                TimeAdd(tw2);
            }
            Pending.RecordSchedulingChange();
        }
        else if (tw2.Trigger.NextFireTimeUtc == null)
        {
            // No instruction - simply delete un-scheduled triggers
            RemoveTrigger(trigger.Key, true, false, false);
        }
    }

    private void SkipOverlappingFiring(TriggerWrapper tw, ICalendar? calendar)
    {
        // The clone taken before advancing is what the skipped signal reports, so it carries the
        // skipped fire time.
        var clonedTrigger = tw.Trigger.Clone();
        var skippedFireTime = tw.Trigger.NextFireTimeUtc;

        TimeRemove(tw);
        tw.MisfiredFromFireTimeUtc = null;

        // Advancing past the skipped time is what makes the skip take effect. The new next fire
        // time decides between Complete and Waiting below.
        tw.Trigger.Triggered(calendar);

        Logger.LogInformation(
            "Срабатывание триггера {TriggerKey} на {FireTime} пропущено: предыдущее ещё выполняется",
            tw.TriggerKey, skippedFireTime);

        Pending.RecordSkipped(clonedTrigger);

        if (tw.Trigger.NextFireTimeUtc == null)
        {
            tw.State = StoredTriggerState.Complete;
            tw.AcquiredBy = null;
            Pending.RecordFinalized(tw.Trigger.Clone());
        }
        else
        {
            tw.State = StoredTriggerState.Waiting;
            tw.AcquiredBy = null;
            TimeAdd(tw);
        }
        Pending.RecordSchedulingChange();
    }

    private void ReleaseOverlapBlock(TriggerKey triggerKey)
    {
        var tw = FindTrigger(triggerKey);
        if (tw == null)
            return;

        // Only Blocked and PausedBlocked triggers change. Blocked returns to Waiting with a
        // misfire check, and a trigger that check completes is removed at once.
        if (tw.State == StoredTriggerState.Blocked)
        {
            tw.State = StoredTriggerState.Waiting;

            ApplyMisfire(tw);

            if (tw.State == StoredTriggerState.Waiting)
            {
                TimeAdd(tw);
            }
            else
            {
                RemoveTrigger(triggerKey, true, false, false);
            }
            Pending.RecordSchedulingChange();
        }
        else if (tw.State == StoredTriggerState.PausedBlocked)
        {
            // A trigger paused while held back keeps its pause as plain Paused and stays out of
            // the index.
            tw.State = StoredTriggerState.Paused;
        }
    }

    // --------------------------------------------------------------- добавление

    public void AddJob(IJobDetail job, bool replace)
    {
        var key = job.Key;
        var existing = FindJob(key);

        // Replacing swaps the job detail in place. The group sets and trigger links already exist,
        // so they are not touched.
        if (existing != null)
        {
            if (!replace)
                throw new ObjectAlreadyExistsException(job);

            existing.JobDetail = job.Clone();
        }
        else
        {
            // A new job joins its group's set, and the group name is added to the group list.
            JobNamesInGroup(key.Group).Add(StoreKeys.Member(key));
            JobGroupNames.Add(key.Group);
            StoreJobWrapper(new JobWrapper(job.Clone()));
        }
    }

    public bool RemoveJob(JobKey jobKey)
    {
        var found = false;
        // Removing the last trigger of a non-durable job deletes the job within RemoveTrigger.
        // DropJobWrapper then returns false, but found is already true, and the group set is no
        // longer updated twice.
        foreach (var triggerKey in GetTriggerKeysForJob(jobKey))
        {
            RemoveTrigger(triggerKey, true, false, false);
            found = true;
        }
        found |= DropJobWrapper(jobKey);
        // The job's exception from a paused group is dropped, so a later job with the same key
        // starts without it.
        ResumedJobsInPausedGroups.Remove(StoreKeys.Member(jobKey));

        if (found)
        {
            var jobs = JobNamesInGroup(jobKey.Group);
            // The group name is dropped only when this removal empties the group's set.
            if (jobs.Remove(StoreKeys.Member(jobKey)) && jobs.IsEmpty)
                JobGroupNames.Remove(jobKey.Group);
        }
        return found;
    }

    public List<JobKey> RemoveJobs(IReadOnlyCollection<JobKey> jobKeys)
    {
        var removed = new List<JobKey>(jobKeys.Count);
        foreach (var jobKey in jobKeys)
        {
            if (RemoveJob(jobKey))
                removed.Add(jobKey);
        }
        return removed;
    }

    public List<JobKey> RemoveJobs(GroupMatcher<JobKey> matcher)
    {
        var removed = new List<JobKey>();
        foreach (var jobKey in GetJobKeys(matcher))
        {
            if (RemoveJob(jobKey))
                removed.Add(jobKey);
        }
        return removed;
    }

    public List<JobKey> GetJobKeys(GroupMatcher<JobKey> matcher)
    {
        var jobKeys = new HashSet<JobKey>();
        var op = matcher.CompareWithOperator;
        var val = matcher.CompareToValue;

        // Equality reads one group's set directly. Any other operator tests every known group name
        // and merges the keys of matching groups.
        if (StringOperator.Equality.Equals(op))
        {
            jobKeys.UnionWith(JobKeysInGroup(val));
        }
        else
        {
            foreach (var group in AllJobGroupNames())
            {
                if (op.Evaluate(group, val))
                    jobKeys.UnionWith(JobKeysInGroup(group));
            }
        }

        return [.. jobKeys];
    }

    public IJobDetail? GetJob(JobKey jobKey)
    {
        // Returns a clone, so callers cannot change the stored detail.
        return FindJob(jobKey)?.JobDetail.Clone();
    }

    public bool ContainsJob(JobKey jobKey)
    {
        return JobExists(jobKey);
    }

    public List<IJobDetail> GetJobs(IReadOnlyCollection<JobKey> jobKeys)
    {
        var jobs = new List<IJobDetail>(jobKeys.Count);
        // Duplicate keys in the request produce one result. Missing jobs are omitted.
        var seen = new HashSet<JobKey>(jobKeys.Count);
        foreach (var jobKey in jobKeys)
        {
            if (!seen.Add(jobKey))
                continue;

            var wrapper = FindJob(jobKey);
            if (wrapper != null)
                jobs.Add(wrapper.JobDetail.Clone());
        }
        return jobs;
    }

    public void ClearAll()
    {
        foreach (var triggerGroupName in AllTriggerGroupNames())
        {
            foreach (var triggerKey in GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(triggerGroupName)))
            {
                // Triggers are removed while keeping dependants, so waiting continuations are
                // neither released nor put into Error during the wipe.
                RemoveTrigger(triggerKey, true, false, true);
            }
        }

        foreach (var jobGroupName in AllJobGroupNames())
        {
            foreach (var jobKey in GetJobKeys(GroupMatcher<JobKey>.GroupEquals(jobGroupName)))
            {
                RemoveJob(jobKey);
            }
        }

        // Calendars go after triggers, so no remaining trigger blocks their removal.
        foreach (var calendarName in CalendarNames())
        {
            RemoveCalendar(calendarName);
        }
        ResumedJobsInPausedGroups.Clear();
        // Execution hashes are cleared for each executing trigger before the executing set itself
        // is emptied.
        foreach (var triggerValue in ExecutingTriggers.Snapshot())
        {
            Executions(StoreKeys.ParseTriggerKey(triggerValue)).Clear();
        }
        ExecutingTriggers.Clear();
    }

    // ---------------------------------------------------------- паузы и возобновления

    public bool PauseTrigger(TriggerKey triggerKey, PauseInfo pause)
    {
        var tw = FindTrigger(triggerKey);
        if (tw == null)
            return false;

        // Blocked becomes PausedBlocked, and Waiting or Acquired become Paused. Pausing an
        // Acquired trigger makes TriggersFired decline that acquisition.
        if (tw.State == StoredTriggerState.Blocked)
        {
            tw.State = StoredTriggerState.PausedBlocked;
        }
        else if (tw.State == StoredTriggerState.Waiting || tw.State == StoredTriggerState.Acquired)
        {
            tw.State = StoredTriggerState.Paused;
        }
        else
        {
            // Complete, Error, Awaiting and already-paused triggers are left as they are,
            // and no pause information is stored for them.
            return false;
        }

        // The pause may be null when RecordPause kept no details. GetTriggerPause then falls back
        // to the group's record.
        tw.Pause = pause;
        TimeRemove(tw);
        return true;
    }

    public List<TriggerKey> PauseTriggers(IReadOnlyCollection<TriggerKey> triggerKeys, PauseInfo pause)
    {
        var paused = new List<TriggerKey>(triggerKeys.Count);
        foreach (var triggerKey in triggerKeys)
        {
            if (PauseTrigger(triggerKey, pause))
                paused.Add(triggerKey);
        }
        return paused;
    }

    public List<string> PauseTriggerGroups(GroupMatcher<TriggerKey> matcher, PauseInfo pause)
    {
        var pausedGroups = new HashSet<string>();
        var op = matcher.CompareWithOperator;

        // With equality a group is marked paused even before it has triggers, so triggers added
        // later are placed as Paused.
        if (StringOperator.Equality.Equals(op))
        {
            if (TryAddPausedGroup(PausedTriggerGroups, matcher.CompareToValue, pause))
                pausedGroups.Add(matcher.CompareToValue);
        }
        else
        {
            foreach (var group in AllTriggerGroupNames())
            {
                if (op.Evaluate(group, matcher.CompareToValue) && TryAddPausedGroup(
                    PausedTriggerGroups, group, pause))
                {
                    pausedGroups.Add(group);
                }
            }
        }

        // Only groups newly marked in this call are walked and returned. A group that was already
        // paused keeps its earlier details and triggers.
        foreach (var group in pausedGroups)
        {
            foreach (var triggerKey in GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(group)))
            {
                PauseTrigger(triggerKey, pause);
            }
        }
        return [.. pausedGroups];
    }

    /// <summary>
    /// Группа, уже стоящая на паузе, сохраняет прежние сведения о паузе.
    /// </summary>
    private static bool TryAddPausedGroup(TrackedHash groups, string group, PauseInfo pause)
    {
        // The existing pause details win, and a repeated pause reports that the group was not
        // newly paused.
        if (groups.Contains(group))
            return false;

        groups.Set(group, StoreCodec.SerializePause(pause));
        return true;
    }

    public bool PauseJob(JobKey jobKey, PauseInfo pause)
    {
        if (!JobExists(jobKey))
            return false;

        // A job paused on its own loses any earlier exception from its paused job group.
        ResumedJobsInPausedGroups.Remove(StoreKeys.Member(jobKey));

        foreach (var triggerKey in GetTriggerKeysForJob(jobKey))
        {
            PauseTrigger(triggerKey, pause);
        }
        return true;
    }

    public List<JobKey> PauseJobs(IReadOnlyCollection<JobKey> jobKeys, PauseInfo pause)
    {
        var paused = new List<JobKey>(jobKeys.Count);
        foreach (var jobKey in jobKeys)
        {
            if (PauseJob(jobKey, pause))
                paused.Add(jobKey);
        }
        return paused;
    }

    public List<string> PauseJobGroups(GroupMatcher<JobKey> matcher, PauseInfo pause)
    {
        var pausedGroups = new List<string>();
        var op = matcher.CompareWithOperator;

        if (StringOperator.Equality.Equals(op))
        {
            // The group's job exceptions are dropped even when the group was already paused, so
            // the group pause covers all its jobs again.
            ForgetResumedJobsOfGroup(matcher.CompareToValue);
            if (TryAddPausedGroup(PausedJobGroups, matcher.CompareToValue, pause))
                pausedGroups.Add(matcher.CompareToValue);
        }
        else
        {
            foreach (var group in AllJobGroupNames())
            {
                if (op.Evaluate(group, matcher.CompareToValue))
                {
                    ForgetResumedJobsOfGroup(group);
                    if (TryAddPausedGroup(PausedJobGroups, group, pause))
                        pausedGroups.Add(group);
                }
            }
        }

        foreach (var group in pausedGroups)
        {
            foreach (var jobKey in GetJobKeys(GroupMatcher<JobKey>.GroupEquals(group)))
            {
                foreach (var triggerKey in GetTriggerKeysForJob(jobKey))
                {
                    PauseTrigger(triggerKey, pause);
                }
            }
        }
        return pausedGroups;
    }

    private void ForgetResumedJobsOfGroup(string group)
    {
        var resumedJobs = ResumedJobsInPausedGroups;
        // Exceptions are stored as job members, so each one is parsed to find its group.
        foreach (var value in resumedJobs.Snapshot())
        {
            if (StoreKeys.ParseJobKey(value).Group == group)
                resumedJobs.Remove(value);
        }
    }

    public bool ResumeTrigger(TriggerKey triggerKey)
    {
        var tw = FindTrigger(triggerKey);
        if (tw == null)
            return false;

        if (tw.State != StoredTriggerState.Paused && tw.State != StoredTriggerState.PausedBlocked)
            return false;

        // The trigger stays Blocked when its job is still blocked, or when it was held back and
        // its execution is still running.
        if (BlockedJobs.Contains(StoreKeys.Member(tw.JobKey)) || (tw.State == StoredTriggerState.PausedBlocked && HasExecution(tw.TriggerKey)))
        {
            tw.State = StoredTriggerState.Blocked;
        }
        else
        {
            tw.State = StoredTriggerState.Waiting;
        }
        tw.Pause = null;

        // The misfire check runs before indexing. Only a trigger still Waiting enters the index,
        // so a Blocked trigger waits for completion and a completed one stays out.
        ApplyMisfire(tw);

        if (tw.State == StoredTriggerState.Waiting)
        {
            TimeAdd(tw);
        }
        return true;
    }

    public List<TriggerKey> ResumeTriggers(IReadOnlyCollection<TriggerKey> triggerKeys)
    {
        var resumed = new List<TriggerKey>(triggerKeys.Count);
        foreach (var triggerKey in triggerKeys)
        {
            if (ResumeTrigger(triggerKey))
                resumed.Add(triggerKey);
        }
        return resumed;
    }

    public List<string> ResumeTriggerGroups(GroupMatcher<TriggerKey> matcher)
    {
        // Триггеры заданий из групп на паузе остаются на паузе.
        var groups = new HashSet<string>();
        // Trigger keys come from the matcher. A trigger whose job group is paused is left paused,
        // though its group is still listed in the result.
        foreach (var key in GetTriggerKeys(matcher))
        {
            groups.Add(key.Group);

            var tw = FindTrigger(key);
            if (tw == null || !PausedJobGroups.Contains(tw.JobKey.Group))
            {
                ResumeTrigger(key);
            }
        }

        // Снимается отметка паузы с групп, подходящих под условие.
        var op = matcher.CompareWithOperator;
        var matcherGroup = matcher.CompareToValue;
        if (StringOperator.Equality.Equals(op))
        {
            PausedTriggerGroups.Remove(matcherGroup);
        }
        else
        {
            // The matching names are copied to a list first, because the loop removes fields from
            // the same hash.
            foreach (var group in PausedTriggerGroups.All().Keys.Where(group => op.Evaluate(group, matcherGroup)).ToList())
            {
                PausedTriggerGroups.Remove(group);
            }
        }
        return [.. groups];
    }

    public bool ResumeJob(JobKey jobKey)
    {
        if (!JobExists(jobKey))
            return false;

        // Inside a paused job group the job is marked as resumed on its own. IsTriggerGroupPaused
        // then stops treating its triggers as paused.
        if (PausedJobGroups.Contains(jobKey.Group))
        {
            ResumedJobsInPausedGroups.Add(StoreKeys.Member(jobKey));
        }

        foreach (var triggerKey in GetTriggerKeysForJob(jobKey))
        {
            ResumeTrigger(triggerKey);
        }
        return true;
    }

    public List<JobKey> ResumeJobs(IReadOnlyCollection<JobKey> jobKeys)
    {
        var resumed = new List<JobKey>(jobKeys.Count);
        foreach (var jobKey in jobKeys)
        {
            if (ResumeJob(jobKey))
                resumed.Add(jobKey);
        }
        return resumed;
    }

    public List<string> ResumeJobGroups(GroupMatcher<JobKey> matcher)
    {
        var resumedGroups = new List<string>();
        var allJobKeys = GetJobKeys(matcher);

        // The matcher is applied to the paused job group names, so groups that are paused but have
        // no jobs are resumed as well.
        foreach (var pausedJobGroup in PausedJobGroups.All().Keys)
        {
            if (matcher.CompareWithOperator.Evaluate(pausedJobGroup, matcher.CompareToValue))
                resumedGroups.Add(pausedJobGroup);
        }

        foreach (var groupName in resumedGroups)
        {
            PausedJobGroups.Remove(groupName);
            ForgetResumedJobsOfGroup(groupName);
        }

        // The job keys were gathered before the pause marks were cleared. Every trigger of those
        // jobs is then resumed.
        foreach (var jobKey in allJobKeys)
        {
            foreach (var triggerKey in GetTriggerKeysForJob(jobKey))
            {
                ResumeTrigger(triggerKey);
            }
        }
        return resumedGroups;
    }

    public void PauseAll(PauseInfo pause)
    {
        // Only existing trigger groups are paused. Job groups get no pause mark.
        foreach (var triggerGroupName in AllTriggerGroupNames())
        {
            PauseTriggerGroups(GroupMatcher<TriggerKey>.GroupEquals(triggerGroupName), pause);
        }
    }

    public void ResumeAll()
    {
        // Job group pauses are cleared first, so ResumeTriggerGroups no longer skips triggers of
        // jobs in paused job groups.
        PausedJobGroups.Clear();
        ResumedJobsInPausedGroups.Clear();

        foreach (var triggerGroupName in AllTriggerGroupNames())
        {
            ResumeTriggerGroups(GroupMatcher<TriggerKey>.GroupEquals(triggerGroupName));
        }

        // Paused trigger groups that have no triggers are also cleared at the end.
        PausedTriggerGroups.Clear();
    }

    /// <summary>
    /// Сведения о паузе триггера: <c>null</c> — если триггер не на паузе. Берутся сведения
    /// самого триггера, иначе его группы, иначе группы задания.
    /// </summary>
    public PauseInfo? GetTriggerPause(TriggerKey triggerKey)
    {
        var tw = FindTrigger(triggerKey);
        if (tw == null
            || (tw.State != StoredTriggerState.Paused && tw.State != StoredTriggerState.PausedBlocked))
            return null;

        // A job group's pause applies only when the job has not been resumed separately inside
        // that group.
        return tw.Pause
            ?? StoreCodec.DeserializePause(PausedTriggerGroups.Get(tw.TriggerKey.Group))
            ?? (PausedJobGroups.Contains(tw.JobKey.Group) && !ResumedJobsInPausedGroups.Contains(StoreKeys.Member(tw.JobKey))
                ? StoreCodec.DeserializePause(PausedJobGroups.Get(tw.JobKey.Group))
                : null);
    }

    /// <summary>
    /// Сведения о паузе группы триггеров: <c>null</c> — группа не на паузе.
    /// </summary>
    public PauseInfo? GetTriggerGroupPause(string groupName)
    {
        return StoreCodec.DeserializePause(PausedTriggerGroups.Get(groupName));
    }

    /// <summary>
    /// Сведения о паузе группы заданий: <c>null</c> — группа не на паузе.
    /// </summary>
    public PauseInfo? GetJobGroupPause(string groupName)
    {
        return StoreCodec.DeserializePause(PausedJobGroups.Get(groupName));
    }

    // --------------------------------------------------- предзагрузка

    /// <summary>
    /// Подгружает триггеры и задания одним конвейером вместо отдельного чтения на каждый ключ.
    /// </summary>
    /// <remarks>
    /// Уже загруженное повторно не читается и не перезаписывается: иначе затёрлись бы
    /// изменения этой сессии. В lean-режиме читаются только сами записи.
    /// </remarks>
    public void Prefetch(IReadOnlyCollection<TriggerKey> triggers, IReadOnlyCollection<JobKey> jobs, bool lean = false)
    {
        // Keys already loaded in this session are skipped, because a fresh read would overwrite
        // changes made here.
        var triggerKeys = triggers.Distinct().Where(key => !_triggers.ContainsKey(key)).ToList();
        var jobKeys = jobs.Distinct().Where(key => !_jobs.ContainsKey(key)).ToList();
        if (triggerKeys.Count == 0 && jobKeys.Count == 0)
            return;

        // The batch pipelines the reads without a transaction, so the values can come from
        // slightly different moments.
        var batch = _db.CreateBatch();
        var pending = new List<Task>();

        var triggerReads = new List<TriggerReads>(triggerKeys.Count);
        var triggerGroupSize = new Dictionary<string, Task<long>>(StringComparer.Ordinal);
        foreach (var key in triggerKeys)
        {
            var member = StoreKeys.Member(key);
            var reads = new TriggerReads(key, batch.HashGetAllAsync(Keys.Trigger(key)));
            triggerReads.Add(reads);
            pending.Add(reads.Fields);
            // Lean mode reads only the trigger records. Full mode also reads index presence, the
            // executing flag, failure counts, executions, continuations and group membership.
            if (!lean)
            {
                reads.TimeScore = batch.SortedSetScoreAsync(Keys.TimeIndex, member);
                reads.Executing = batch.SetContainsAsync(Keys.ExecutingTriggers, member);
                reads.Failure = batch.HashGetAsync(Keys.FireFailures, member);
                reads.Executions = batch.HashGetAllAsync(Keys.Executions(key));
                reads.Continuations = batch.SetMembersAsync(Keys.Continuations(key));
                reads.InGroup = batch.SetContainsAsync(Keys.TriggerGroup(key.Group), member);
                pending.AddRange([
                    reads.TimeScore, reads.Executing, reads.Failure, reads.Executions,
                    reads.Continuations, reads.InGroup,
                ]);

                // The size of each trigger group is read once, however many of its triggers are
                // prefetched.
                if (!triggerGroupSize.ContainsKey(key.Group))
                {
                    var size = batch.SetLengthAsync(Keys.TriggerGroup(key.Group));
                    triggerGroupSize[key.Group] = size;
                    pending.Add(size);
                }
            }
        }

        var jobReads = new List<JobReads>(jobKeys.Count);
        var jobGroupSize = new Dictionary<string, Task<long>>(StringComparer.Ordinal);
        foreach (var key in jobKeys)
        {
            var member = StoreKeys.Member(key);
            var reads = new JobReads(key, batch.StringGetAsync(Keys.Job(key)));
            jobReads.Add(reads);
            pending.Add(reads.Json);
            if (!lean)
            {
                reads.Triggers = batch.SetMembersAsync(Keys.TriggersOfJob(key));
                reads.Blocked = batch.SetContainsAsync(Keys.BlockedJobs, member);
                reads.Resumed = batch.SetContainsAsync(Keys.ResumedJobs, member);
                reads.InGroup = batch.SetContainsAsync(Keys.JobGroup(key.Group), member);
                pending.AddRange([reads.Triggers, reads.Blocked, reads.Resumed, reads.InGroup]);

                if (!jobGroupSize.ContainsKey(key.Group))
                {
                    var size = batch.SetLengthAsync(Keys.JobGroup(key.Group));
                    jobGroupSize[key.Group] = size;
                    pending.Add(size);
                }
            }
        }

        // Execute sends the whole pipeline, and WaitAll blocks until every queued read has
        // finished.
        batch.Execute();
        Task.WaitAll([.. pending]);

        foreach (var reads in triggerReads)
        {
            var member = StoreKeys.Member(reads.Key);
            // The raw fields are stored as a seed, and FindTrigger parses them on first use.
            _seedTriggers[reads.Key] = reads.Fields.Result;
            if (!lean)
            {
                TimeTriggers.SeedPresence(member, reads.TimeScore!.Result.HasValue);
                ExecutingTriggers.SeedContains(member, reads.Executing!.Result);
                FireFailures.SeedField(member, reads.Failure!.Result.IsNull ? null : reads.Failure.Result.ToString());
                Executions(reads.Key).SeedAll(reads.Executions!.Result);
                ContinuationsOf(reads.Key).SeedMembers(reads.Continuations!.Result.Select(value => value.ToString()));
                TriggerKeysInGroup(reads.Key.Group).SeedContains(member, reads.InGroup!.Result);
            }
        }
        // Group sizes let the tracked group sets answer IsEmpty after removals without reading the
        // whole set.
        foreach (var (group, size) in triggerGroupSize)
            TriggerKeysInGroup(group).SeedCount(size.Result);

        foreach (var reads in jobReads)
        {
            var member = StoreKeys.Member(reads.Key);
            _seedJobs[reads.Key] = reads.Json.Result;
            if (!lean)
            {
                TriggerKeysOfJob(reads.Key).SeedMembers(reads.Triggers!.Result.Select(value => value.ToString()));
                BlockedJobs.SeedContains(member, reads.Blocked!.Result);
                ResumedJobsInPausedGroups.SeedContains(member, reads.Resumed!.Result);
                JobNamesInGroup(reads.Key.Group).SeedContains(member, reads.InGroup!.Result);
            }
        }
        foreach (var (group, size) in jobGroupSize)
            JobNamesInGroup(group).SeedCount(size.Result);
    }

    /// <summary>
    /// Подгружает одним конвейером всё, что прочитают
    /// <see cref="ScheduleJob(IJobDetail, IOperableTrigger)"/> и <see cref="ScheduleJobs"/>:
    /// задания, триггеры, принадлежность их группам и сведения о паузе групп.
    /// </summary>
    public void PrefetchForScheduling(IEnumerable<(IJobDetail Job, IReadOnlyCollection<IOperableTrigger> Triggers)> items)
    {
        var batch = _db.CreateBatch();
        var pending = new List<Task>();

        var jobReads = new List<(JobKey Key, Task<RedisValue> Json, Task<bool> InGroup, Task<bool> Blocked)>();
        var jobGroups = new Dictionary<string, (Task<bool> Exists, Task<RedisValue> Paused)>(StringComparer.Ordinal);
        var triggerReads = new List<(TriggerKey Key, JobKey JobKey, Task<HashEntry[]> Fields, Task<bool> InGroup, Task<bool> InJob)>();
        var triggerGroups = new Dictionary<string, (Task<bool> Exists, Task<RedisValue> Paused)>(StringComparer.Ordinal);

        foreach (var (jobDetail, triggers) in items)
        {
            var jobKey = jobDetail.Key;
            var jobMember = StoreKeys.Member(jobKey);
            // A job already loaded is not reread. Its group's existence and pause state are still
            // read below.
            if (!_jobs.ContainsKey(jobKey))
            {
                var reads = (jobKey,
                    Json: batch.StringGetAsync(Keys.Job(jobKey)),
                    InGroup: batch.SetContainsAsync(Keys.JobGroup(jobKey.Group), jobMember),
                    Blocked: batch.SetContainsAsync(Keys.BlockedJobs, jobMember));
                jobReads.Add(reads);
                pending.AddRange([reads.Json, reads.InGroup, reads.Blocked]);
            }
            // Each job group's existence and pause record is read once per call.
            if (!jobGroups.ContainsKey(jobKey.Group))
            {
                var sets = (
                    Exists: batch.SetContainsAsync(Keys.JobGroups, jobKey.Group),
                    Paused: batch.HashGetAsync(Keys.PausedJobGroups, jobKey.Group));
                jobGroups[jobKey.Group] = sets;
                pending.AddRange(new Task[] { sets.Exists, sets.Paused });
            }

            foreach (var trigger in triggers)
            {
                var triggerKey = trigger.Key;
                var triggerMember = StoreKeys.Member(triggerKey);
                if (!_triggers.ContainsKey(triggerKey))
                {
                    var reads = (triggerKey, trigger.JobKey,
                        Fields: batch.HashGetAllAsync(Keys.Trigger(triggerKey)),
                        InGroup: batch.SetContainsAsync(Keys.TriggerGroup(triggerKey.Group), triggerMember),
                        InJob: batch.SetContainsAsync(Keys.TriggersOfJob(trigger.JobKey), triggerMember));
                    triggerReads.Add(reads);
                    pending.AddRange([reads.Fields, reads.InGroup, reads.InJob]);
                }
                if (!triggerGroups.ContainsKey(triggerKey.Group))
                {
                    var sets = (
                        Exists: batch.SetContainsAsync(Keys.TriggerGroups, triggerKey.Group),
                        Paused: batch.HashGetAsync(Keys.PausedTriggerGroups, triggerKey.Group));
                    triggerGroups[triggerKey.Group] = sets;
                    pending.AddRange(new Task[] { sets.Exists, sets.Paused });
                }
            }
        }

        // Every item queues its job group reads, so nothing is pending only when no items were
        // given.
        if (pending.Count == 0)
            return;

        batch.Execute();
        Task.WaitAll([.. pending]);

        foreach (var (key, json, inGroup, blocked) in jobReads)
        {
            var member = StoreKeys.Member(key);
            // Job and trigger records are seeded for FindJob and FindTrigger, while membership
            // results seed the tracked sets directly.
            _seedJobs[key] = json.Result;
            JobNamesInGroup(key.Group).SeedContains(member, inGroup.Result);
            BlockedJobs.SeedContains(member, blocked.Result);
        }

        foreach (var (key, jobKey, fields, inGroup, inJob) in triggerReads)
        {
            var member = StoreKeys.Member(key);
            _seedTriggers[key] = fields.Result;
            TriggerKeysOfJob(jobKey).SeedContains(member, inJob.Result);
            TriggerKeysInGroup(key.Group).SeedContains(member, inGroup.Result);
        }

        foreach (var (group, (exists, paused)) in jobGroups)
        {
            JobGroupNames.SeedContains(group, exists.Result);
            PausedJobGroups.SeedField(group, paused.Result.IsNull ? null : paused.Result.ToString());
        }
        foreach (var (group, (exists, paused)) in triggerGroups)
        {
            TriggerGroupNames.SeedContains(group, exists.Result);
            PausedTriggerGroups.SeedField(group, paused.Result.IsNull ? null : paused.Result.ToString());
        }
    }

    /// <summary>
    /// Подгружает задания триггеров, найденных по ключам.
    /// </summary>
    public void PrefetchJobsOf(IEnumerable<TriggerKey> triggers, bool lean = false)
    {
        var jobKeys = new List<JobKey>();
        foreach (var key in triggers)
        {
            // Each trigger is looked up so that its job key is known. Missing triggers contribute
            // no job.
            var wrapper = FindTrigger(key);
            if (wrapper != null)
                jobKeys.Add(wrapper.JobKey);
        }
        Prefetch([], jobKeys, lean: lean);
    }

    // --------------------------------------------------------------- постраничный доступ

    public PagedResult<JobHeader> QueryJobs(JobQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var matched = new List<IJobDetail>();

        // При точном совпадении группы брать все группы не нужно.
        var exactGroup = query.Group?.CompareWithOperator is StringOperator op
            && StringOperator.Equality.Equals(op)
            ? query.Group.CompareToValue
            : null;
        IEnumerable<string> groups = exactGroup is not null
            ? [exactGroup]
            : AllJobGroupNames().Where(group =>
                query.Group is null || query.Group.CompareWithOperator.Evaluate(
                    group, query.Group.CompareToValue));

        foreach (var group in groups)
        {
            foreach (var jobKey in JobKeysInGroup(group))
            {
                var wrapper = FindJob(jobKey);
                if (wrapper is not null
                    && (query.Name is null || query.Name.IsMatch(wrapper.JobDetail.Key)))
                {
                    matched.Add(wrapper.JobDetail);
                }
            }
        }

        // Sorting happens only when items are taken. With Take at zero, Page returns no items, so
        // order does not matter.
        if (query.Take > 0)
        {
            matched.Sort((left, right) => CompareByGroupThenName(
                left.Key.Group, left.Key.Name, right.Key.Group, right.Key.Name));
        }
        return Page(matched, query, job => new JobHeader(
            job.Key,
            job.Description,
            JobTypeName(job),
            job.Durable,
            job.ConcurrentExecutionDisallowed,
            job.PersistJobDataAfterExecution,
            job.RequestsRecovery));
    }

    /// <summary>
    /// Job types are reported by full type name. The same name is used to match excluded types
    /// during acquisition.
    /// </summary>
    private static string JobTypeName(IJobDetail job) => job.JobType.FullName!;

    public PagedResult<TriggerHeader> QueryTriggers(TriggerQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var matches = new List<TriggerMatch>();

        var exactGroup = query.Group?.CompareWithOperator is StringOperator op
            && StringOperator.Equality.Equals(op)
            ? query.Group.CompareToValue
            : null;
        IEnumerable<string> groups = exactGroup is not null
            ? [exactGroup]
            : AllTriggerGroupNames().Where(group =>
                query.Group is null || query.Group.CompareWithOperator.Evaluate(
                    group, query.Group.CompareToValue));

        foreach (var group in groups)
        {
            // Members are parsed back into keys, and triggers missing as this session sees them
            // are skipped.
            foreach (var triggerValue in TriggerKeysInGroup(group).Snapshot())
            {
                var wrapper = FindTrigger(StoreKeys.ParseTriggerKey(triggerValue));
                if (wrapper is not null)
                    CollectMatchingTrigger(wrapper, query, matches);
            }
        }

        if (query.Take > 0)
        {
            matches.Sort((left, right) => CompareByGroupThenName(
                left.Trigger.Key.Group, left.Trigger.Key.Name,
                right.Trigger.Key.Group, right.Trigger.Key.Name));
        }
        return Page(matches, query, match => new TriggerHeader(
            match.Trigger.Key,
            match.Trigger.JobKey,
            match.Trigger.Description,
            GetTriggerTypeDiscriminator(match.Trigger),
            match.State,
            match.Trigger.StartTimeUtc,
            match.Trigger.EndTimeUtc,
            match.Trigger.NextFireTimeUtc,
            match.Trigger.PreviousFireTimeUtc,
            match.Trigger.CalendarName,
            match.Trigger.Priority,
            match.Trigger.ExecutionGroup,
            match.Trigger.RetryPolicy?.ToStoredString(),
            match.Trigger.RetryAttempt)
            {
                ContinuesAfter = match.Trigger.Continuation.Parent,
                ContinuationCondition = match.Trigger.Continuation.IsNone
                    ? null
                    : match.Trigger.Continuation.When,
                OverlapPolicy = match.Trigger.OverlapPolicy,
                Pause = match.Pause,
            });
    }

    private void CollectMatchingTrigger(TriggerWrapper wrapper, TriggerQuery query, List<TriggerMatch> matches)
    {
        // The filters run in order: name, job, calendar, next fire time, then state. The first
        // that fails drops the trigger.
        if (query.Name is not null && !query.Name.IsMatch(wrapper.TriggerKey))
            return;

        if (query.Job is not null && !query.Job.Equals(wrapper.JobKey))
            return;

        if (query.CalendarName is not null
            && !string.Equals(wrapper.Trigger.CalendarName, query.CalendarName, StringComparison.Ordinal))
            return;

        if (query.NextFireTimeBefore is { } limit)
        {
            var next = wrapper.Trigger.NextFireTimeUtc;
            // The bound is exclusive, and a trigger with no next fire time never passes it.
            if (next is null || next.Value >= limit)
                return;
        }

        var triggerState = ToTriggerState(wrapper);
        if (query.State is { } requestedState && triggerState != requestedState)
            return;

        // Paused/PausedBlocked указывают на реальную приостановку; в остальных состояниях
        // старая отметка приостановки не раскрывается, как и в GetTriggerPause.
        var paused = wrapper.State is StoredTriggerState.Paused or StoredTriggerState.PausedBlocked;
        var pause = paused ? wrapper.Pause : null;

        matches.Add(new TriggerMatch(wrapper.Trigger, triggerState, pause));
    }

    public PagedResult<JobGroup> QueryJobGroups(JobGroupQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var matched = new List<JobGroup>();
        // Asking for paused groups reads the pause hash, so paused groups with no jobs appear.
        // Other queries list existing groups only.
        if (query.Paused == true)
        {
            // Группа может стоять на паузе, даже если заданий в ней нет.
            foreach (var group in PausedJobGroups.All().Keys)
            {
                if (MatchesName(query.Name, group))
                    matched.Add(new JobGroup(group, true));
            }
        }
        else
        {
            foreach (var group in AllJobGroupNames())
            {
                if (!MatchesName(query.Name, group))
                    continue;

                var paused = PausedJobGroups.Contains(group);
                if (query.Paused is { } requested && paused != requested)
                    continue;

                matched.Add(new JobGroup(group, paused));
            }
        }
        // Groups are always sorted ordinally, so paging is stable.
        matched.Sort((left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
        return Page(matched, query, group => group);
    }

    public PagedResult<TriggerGroup> QueryTriggerGroups(TriggerGroupQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var matched = new List<TriggerGroup>();
        if (query.Paused == true)
        {
            foreach (var group in PausedTriggerGroups.All().Keys)
            {
                if (MatchesName(query.Name, group))
                    matched.Add(new TriggerGroup(group, true));
            }
        }
        else
        {
            foreach (var group in AllTriggerGroupNames())
            {
                if (!MatchesName(query.Name, group))
                    continue;

                var paused = PausedTriggerGroups.Contains(group);
                if (query.Paused is { } requested && paused != requested)
                    continue;

                matched.Add(new TriggerGroup(group, paused));
            }
        }
        matched.Sort((left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
        return Page(matched, query, group => group);
    }

    private static bool MatchesName(NameMatcher? filter, string group)
        => filter is null || filter.IsMatch(group);

    /// <summary>
    /// Имена календарей в порядковом (регистро-зависимом) порядке.
    /// </summary>
    public PagedResult<string> QueryCalendarNames(CalendarQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var nameMatcher = query.Name;
        var names = CalendarNames().Where(name => nameMatcher is null
            || nameMatcher.IsMatch(name)).ToList();
        names.Sort(StringComparer.Ordinal);
        return Page(names, query, name => name);
    }

    public PagedResult<FireInstance> QueryFireInstances(FireInstanceQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var matches = new List<FireInstance>();

        // A null state asks for both executing and acquired fire instances.
        if (query.State is null or FireInstanceState.Executing)
            CollectExecutingFireInstances(query, matches);

        if (query.State is null or FireInstanceState.Acquired)
            CollectAcquiredFireInstances(query, matches);

        if (query.Take > 0)
        {
            // The order is by trigger group, then trigger name, then fire instance id, all
            // ordinal.
            matches.Sort((left, right) =>
            {
                var byTrigger = CompareByGroupThenName(
                    left.TriggerKey.Group, left.TriggerKey.Name,
                    right.TriggerKey.Group, right.TriggerKey.Name);
                return byTrigger != 0 ? byTrigger : StringComparer.Ordinal.Compare(
                    left.FireInstanceId, right.FireInstanceId);
            });
        }
        return Page(matches, query, instance => instance);
    }

    private void CollectExecutingFireInstances(FireInstanceQuery query, List<FireInstance> matches)
    {
        // Исполнения ищутся по множеству выполняющихся триггеров.
        foreach (var triggerValue in ExecutingTriggers.Snapshot())
        {
            var triggerKey = StoreKeys.ParseTriggerKey(triggerValue);
            if (!MatchesTriggerKey(query, triggerKey))
                continue;

            // Each execution is reported with the node recorded in its entry, so executions of one
            // trigger on several nodes all appear.
            foreach (var (fireInstanceId, value) in Executions(triggerKey).All())
            {
                var entry = StoreCodec.DeserializeFireInstance(value);
                if (query.Job is not null && !query.Job.Equals(entry.JobKey))
                    continue;
                if (query.SchedulerInstanceId is not null
                    && !string.Equals(query.SchedulerInstanceId, entry.SchedulerInstanceId, StringComparison.Ordinal))
                    continue;

                matches.Add(new FireInstance(
                    fireInstanceId, triggerKey, entry.JobKey, entry.SchedulerInstanceId,
                    FireInstanceState.Executing, entry.FireTimeUtc, entry.ScheduledFireTimeUtc,
                    entry.ExecutionGroup)
                {
                    Progress = entry.Progress,
                    ProgressMessage = entry.ProgressMessage,
                });
            }
        }
    }

    private void CollectAcquiredFireInstances(FireInstanceQuery query, List<FireInstance> matches)
    {
        // У зарезервированного срабатывания задание не указывается: с фильтром по заданию
        // оно не совпадает.
        if (query.Job is not null)
            return;

        // The Acquired set is read from the database, so it holds committed members. Each trigger
        // is then checked as this session sees it, and one no longer Acquired is skipped.
        foreach (var value in _db.SetMembers(Keys.Acquired))
        {
            var triggerKey = StoreKeys.ParseTriggerKey(value.ToString());
            if (!MatchesTriggerKey(query, triggerKey))
                continue;

            var wrapper = FindTrigger(triggerKey);
            if (wrapper is null || wrapper.State != StoredTriggerState.Acquired)
                continue;
            if (query.SchedulerInstanceId is not null
                && !string.Equals(query.SchedulerInstanceId, wrapper.AcquiredBy, StringComparison.Ordinal))
                continue;

            // An acquired instance reports its acquisition time as the fire time and the trigger's
            // next fire time as the scheduled time.
            matches.Add(new FireInstance(
                wrapper.Trigger.FireInstanceId!, wrapper.TriggerKey, null,
                wrapper.AcquiredBy ?? string.Empty, FireInstanceState.Acquired,
                wrapper.AcquiredAtUtc, wrapper.Trigger.NextFireTimeUtc,
                wrapper.Trigger.ExecutionGroup));
        }
    }

    /// <summary>
    /// Both filters test the whole trigger key. A null filter matches every key.
    /// </summary>
    private static bool MatchesTriggerKey(FireInstanceQuery query, TriggerKey triggerKey) =>
        (query.TriggerGroup is null || query.TriggerGroup.IsMatch(triggerKey)) &&
        (query.TriggerName is null || query.TriggerName.IsMatch(triggerKey));

    /// <summary>
    /// Зарезервированные и выполняющиеся срабатывания, посчитанные по группам исполнения
    /// и группам триггеров.
    /// </summary>
    private List<ExecutionGroupInFlight> CollectInFlightExecutionGroups()
    {
        // Example: two triggers acquired in execution group g, trigger group t, plus one running
        // execution there give the entry (g, t) = 3.
        var counts = new Dictionary<(string Group, string TriggerGroup), int>();

        foreach (var triggerValue in _db.SetMembers(Keys.Acquired))
        {
            var triggerKey = StoreKeys.ParseTriggerKey(triggerValue.ToString());
            var wrapper = FindTrigger(triggerKey);
            if (wrapper is not null && wrapper.State == StoredTriggerState.Acquired)
                CountOne(counts, wrapper.Trigger.ExecutionGroup, triggerKey.Group);
        }

        foreach (var triggerValue in ExecutingTriggers.Snapshot())
        {
            var triggerKey = StoreKeys.ParseTriggerKey(triggerValue);
            foreach (var value in Executions(triggerKey).All().Values)
                CountOne(counts, StoreCodec.DeserializeFireInstance(value).ExecutionGroup, triggerKey.Group);
        }

        return [.. counts.Select(pair => new ExecutionGroupInFlight(pair.Key.Group, pair.Key.TriggerGroup, pair.Value))];
    }

    private static void CountOne(Dictionary<(string Group, string TriggerGroup), int> counts,
        string executionGroup, string triggerGroup)
    {
        var key = (executionGroup, triggerGroup);
        // A missing key starts from the default 0.
        counts[key] = counts.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// Признак типа триггера: встроенные типы Quartz без дополнительных свойств получают свой
    /// код, всё остальное — <c>BLOB</c>.
    /// </summary>
    private static string GetTriggerTypeDiscriminator(IOperableTrigger trigger)
    {
        // Unlike IsQuartzTrigger, these checks use is, so a derived type counts as its base type
        // here. Additional properties turn it into BLOB, and recurrence triggers are always RECUR.
        if (trigger is SimpleTriggerImpl simple)
            return simple.HasAdditionalProperties ? "BLOB" : "SIMPLE";
        if (trigger is CronTriggerImpl cron)
            return cron.HasAdditionalProperties ? "BLOB" : "CRON";
        if (trigger is CalendarIntervalTriggerImpl calInt)
            return calInt.HasAdditionalProperties ? "BLOB" : "CAL_INT";
        if (trigger is DailyTimeIntervalTriggerImpl dailyInt)
            return dailyInt.HasAdditionalProperties ? "BLOB" : "DAILY_I";
        if (trigger is RecurrenceTriggerImpl)
            return "RECUR";
        return "BLOB";
    }

    private static int CompareByGroupThenName(string leftGroup, string leftName,
        string rightGroup, string rightName)
    {
        // Ordinal comparison makes the order case-sensitive and independent of culture.
        var byGroup = StringComparer.Ordinal.Compare(leftGroup, rightGroup);
        return byGroup != 0 ? byGroup : StringComparer.Ordinal.Compare(leftName, rightName);
    }

    /// <summary>
    /// Страница упорядоченного списка; общее число совпадений — если его запросили.
    /// </summary>
    private static PagedResult<TResult> Page<TSource, TResult>(
        List<TSource> ordered, PagedQuery query, Func<TSource, TResult> selector)
    {
        // Example: 25 matches with Skip 20 and Take 10 give end 25, five items, and no next page.
        // Skip 0 and Take 10 give ten items and a next page.
        var total = ordered.Count;
        var items = new List<TResult>();

        if (query.Take > 0 && query.Skip < total)
        {
            // The long casts keep Skip plus Take from overflowing int when a caller passes very
            // large values.
            var end = (int)Math.Min((long)query.Skip + query.Take, total);
            items.Capacity = end - query.Skip;
            for (var index = query.Skip; index < end; index++)
                items.Add(selector(ordered[index]));
        }

        var hasNext = (long)query.Skip + items.Count < total;
        return new PagedResult<TResult>(items, hasNext, query.IncludeTotalCount ? total : null);
    }

    // --------------------------------------------------------------- создание

    public void ScheduleJob(IJobDetail job, IOperableTrigger trigger)
    {
        // Все нужные чтения идут одним конвейером, а не по очереди.
        PrefetchForScheduling([(job, [trigger])]);
        // The parent check comes before any change, so a missing parent throws with nothing added.
        EnsureContinuationParentExists(trigger, null);
        // Without replace, an existing job or trigger throws ObjectAlreadyExistsException. The
        // parent was checked earlier, so AddTrigger is told not to check it again.
        AddJob(job, false);
        AddTrigger(trigger, false, false);
    }

    public void ScheduleJobs(IReadOnlyDictionary<IJobDetail, IReadOnlyCollection<IOperableTrigger>> triggersAndJobs, bool replace)
    {
        // И здесь все нужные чтения идут одним конвейером до первого обращения сессии.
        PrefetchForScheduling(triggersAndJobs.Select(pair => (pair.Key, pair.Value)));

        // Every identity is checked before anything is added, so one conflict rejects the whole
        // batch.
        if (!replace)
        {
            // Сначала проверяются все идентичности, чтобы не сохранить пакет частично.
            foreach (var (jobDetail, triggers) in triggersAndJobs)
            {
                if (JobExists(jobDetail.Key))
                    throw new ObjectAlreadyExistsException(jobDetail);

                foreach (var trigger in triggers)
                {
                    if (TriggerExists(trigger.Key))
                        throw new ObjectAlreadyExistsException(trigger);
                }
            }
        }

        // Родитель продолжения может прийти в этом же пакете.
        var incomingTriggerKeys = new HashSet<TriggerKey>();
        foreach (var triggerSet in triggersAndJobs.Values)
        {
            foreach (var trigger in triggerSet)
                incomingTriggerKeys.Add(trigger.Key);
        }
        // A continuation may name a parent that arrives in the same batch, which is why the
        // incoming keys are collected first.
        foreach (var triggerSet in triggersAndJobs.Values)
        {
            foreach (var trigger in triggerSet)
                EnsureContinuationParentExists(trigger, incomingTriggerKeys);
        }

        foreach (var (jobDetail, triggers) in triggersAndJobs)
        {
            // Adds run with replace set. Conflicts were already ruled out when replace is false,
            // and a trigger key repeated in the batch ends up as its later copy.
            AddJob(jobDetail, true);
            foreach (var trigger in triggers)
                AddTrigger(trigger, true, false);
        }
    }

    public ScheduleTriggerResult StoreTrigger(IOperableTrigger trigger, TriggerConflict onConflict)
    {
        var outcome = ScheduleOutcome.Created;
        // An existing trigger either throws, is kept, or is replaced, depending on the conflict
        // policy.
        var tw = FindTrigger(trigger.Key);

        if (tw != null)
        {
            if (onConflict == TriggerConflict.Throw)
                throw new ObjectAlreadyExistsException(trigger);

            // KeepsExisting returns false when the existing trigger has no next fire time, so the
            // value read here is never null.
            if (KeepsExisting(onConflict, tw.Trigger.NextFireTimeUtc, trigger.NextFireTimeUtc))
                return new ScheduleTriggerResult(tw.Trigger.NextFireTimeUtc!.Value, ScheduleOutcome.Kept);

            outcome = ScheduleOutcome.Replaced;
        }

        // AddTrigger with replace carries over the previous fire time and checks the continuation
        // parent.
        AddTrigger(trigger, true, true);
        var nextFireTimeUtc = trigger.NextFireTimeUtc;
        // A trigger with no computed next fire time reports its start time instead.
        return new ScheduleTriggerResult(
            nextFireTimeUtc.HasValue ? nextFireTimeUtc.Value : trigger.StartTimeUtc,
            outcome);
    }

    /// <summary>Проверка значения политики конфликта, общая с другими хранилищами.</summary>
    public static void RequireDefined(TriggerConflict onConflict)
    {
        // Rejects values outside the four named members, such as an out-of-range number cast to
        // the enum.
        if (
            onConflict != TriggerConflict.Throw &&
            onConflict != TriggerConflict.Replace &&
            onConflict != TriggerConflict.Keep &&
            onConflict != TriggerConflict.KeepEarlier)
            throw new ArgumentOutOfRangeException(nameof(onConflict),
                $"'{onConflict}' не является TriggerConflict: используйте Throw, Replace, Keep или KeepEarlier.");
    }

    /// <summary>
    /// Нужно ли оставить существующий триггер вместо нового: всегда при <c>Keep</c>,
    /// при <c>KeepEarlier</c> — если существующий срабатывает не позже нового.
    /// </summary>
    private static bool KeepsExisting(TriggerConflict onConflict, DateTimeOffset? existingNextFireTimeUtc,
        DateTimeOffset? newNextFireTimeUtc)
    {
        // No next fire time, or the minimum value, means the existing trigger has nothing left to
        // fire, so the new one always replaces it.
        if (existingNextFireTimeUtc == null || existingNextFireTimeUtc == DateTimeOffset.MinValue)
            return false; // у существующего триггера уже нет будущих срабатываний — его нужно заменить

        // Example under KeepEarlier: an existing trigger due at 10:00 is kept against a new one
        // due at 11:00 and replaced by one due at 09:00.
        return onConflict switch
        {
            TriggerConflict.Keep => true,
            // У нового триггера без будущих срабатываний сравнивать не с чем — остаётся существующий.
            TriggerConflict.KeepEarlier => !newNextFireTimeUtc.HasValue || newNextFireTimeUtc.Value >= existingNextFireTimeUtc.Value,
            _ => false,
        };
    }

    public void AddTrigger(IOperableTrigger trigger, bool replace, bool checkContinuationParent)
    {
        if (checkContinuationParent)
            EnsureContinuationParentExists(trigger, null);

        // Сохраняется клон, чтобы вызывающий не менял записанное.
        var tw = new TriggerWrapper((IOperableTrigger)trigger.Clone());

        var existingTriggerWrapper = FindTrigger(tw.TriggerKey);
        if (existingTriggerWrapper != null)
        {
            if (!replace)
                throw new ObjectAlreadyExistsException(trigger);

            // A replacement without its own history keeps the previous fire time of the trigger it
            // replaces.
            if (tw.Trigger.PreviousFireTimeUtc == null
                && existingTriggerWrapper.Trigger.PreviousFireTimeUtc != null)
            {
                tw.Trigger.PreviousFireTimeUtc = existingTriggerWrapper.Trigger.PreviousFireTimeUtc;
            }

            // The old trigger is removed with its executions and dependants kept, and without
            // orphan cleanup, so its job survives even when this was its only trigger.
            RemoveTrigger(tw.TriggerKey, false, true, true);
        }

        // This check runs after an existing trigger was dropped in the session. ReplaceTrigger
        // relies on catching the exception to put the old trigger back.
        if (!JobExists(tw.JobKey))
            throw new JobPersistenceException($"Задание ({tw.JobKey}), на которое ссылается триггер, не существует.");

        var member = StoreKeys.Member(tw.TriggerKey);
        // The trigger joins its job's set, its group's set, and the group name list before its
        // record is stored.
        TriggerKeysOfJob(tw.JobKey).Add(member);
        TriggerKeysInGroup(tw.TriggerKey.Group).Add(member);
        TriggerGroupNames.Add(tw.TriggerKey.Group);

        StoreTriggerWrapper(tw);

        // Продолжение ждёт завершения родителя вне очереди срабатываний.
        var parent = tw.Trigger.Continuation.Parent;
        // A continuation is stored as Awaiting and stays out of the time index until its
        // parent settles it.
        if (parent != null)
        {
            // A continuation is registered in its parent's continuation set. PlaceScheduledTrigger
            // runs for it only when the parent settles it.
            tw.State = StoredTriggerState.Awaiting;
            AddContinuation(parent, tw);
            return;
        }

        PlaceScheduledTrigger(tw);
    }

    /// <summary>
    /// Родитель продолжения должен существовать или прийти в том же пакете
    /// (<paramref name="alsoStored"/>).
    /// </summary>
    private void EnsureContinuationParentExists(IOperableTrigger trigger, HashSet<TriggerKey>? alsoStored)
    {
        var parent = trigger.Continuation.Parent;
        // Comparing with true covers a null alsoStored, so only stored triggers count as parents.
        if (parent != null && !TriggerExists(parent) && alsoStored?.Contains(parent) != true)
            throw new ObjectDoesNotExistException(trigger, parent);
    }

    private void PlaceScheduledTrigger(TriggerWrapper tw)
    {
        // Триггер сохраняется с подходящим состоянием.
        bool blocked = BlockedJobs.Contains(StoreKeys.Member(tw.JobKey));
        if (IsTriggerGroupPaused(tw))
        {
            tw.State = blocked ? StoredTriggerState.PausedBlocked : StoredTriggerState.Paused;
            return;
        }

        if (blocked)
        {
            tw.State = StoredTriggerState.Blocked;
            return;
        }

        tw.State = StoredTriggerState.Waiting;
        TimeAdd(tw);
    }

    /// <summary>
    /// На паузе группа триггера или группа задания, если задание не возобновлено отдельно.
    /// </summary>
    private bool IsTriggerGroupPaused(TriggerWrapper tw)
    {
        // A job resumed on its own inside a paused job group is not paused by that group. A
        // trigger group pause still applies to it.
        return PausedTriggerGroups.Contains(tw.TriggerKey.Group) ||
            (PausedJobGroups.Contains(tw.JobKey.Group) && !ResumedJobsInPausedGroups.Contains(StoreKeys.Member(tw.JobKey)));
    }

    private void TimeAdd(TriggerWrapper tw)
    {
        // A trigger without a next fire time gets positive infinity, so it sorts after every timed
        // entry.
        var score = tw.Trigger.NextFireTimeUtc is { } next
            ? TimeIndex.Score(next, tw.Trigger.Priority)
            : double.PositiveInfinity;
        TimeTriggers.Add(StoreKeys.Member(tw.TriggerKey), score);
    }

    /// <summary>
    /// Returns whether the member was indexed. UpdateTriggerDetails and AddCalendar re-index only
    /// triggers that were indexed before.
    /// </summary>
    private bool TimeRemove(TriggerWrapper tw) => TimeTriggers.Remove(StoreKeys.Member(tw.TriggerKey));

    public bool RemoveTrigger(TriggerKey key, bool removeOrphanedJob, bool keepExecutions, bool keepDependants)
    {
        // The flags control execution clearing, orphan-job deletion and continuation handling.
        // ReplaceTrigger and AddTrigger keep executions and dependants, and ClearAll keeps
        // dependants.
        if (!keepExecutions)
            ClearExecutions(key);

        // Ожидающие продолжения разрешаются до удаления родителя.
        if (!keepDependants)
            SettleContinuationsOfDeletedParent(key);

        var tw = DropTriggerWrapper(key);
        if (tw == null)
            return false;

        // The removed trigger is detached from its own parent's continuation set, if it had a
        // parent.
        RemoveContinuation(tw);

        var member = StoreKeys.Member(key);
        var groupTriggers = TriggerKeysInGroup(key.Group);
        // The group name is dropped only when this removal empties the group.
        if (groupTriggers.Remove(member) && groupTriggers.IsEmpty)
            TriggerGroupNames.Remove(key.Group);

        var jobTriggers = TriggerKeysOfJob(tw.JobKey);
        jobTriggers.Remove(member);

        TimeRemove(tw);

        // A job is deleted only when it exists, is not durable, and has no triggers left after
        // this removal.
        if (removeOrphanedJob)
        {
            var jobWrapper = FindJob(tw.JobKey);
            if (jobWrapper is { } && jobTriggers.IsEmpty && !jobWrapper.JobDetail.Durable)
            {
                if (RemoveJob(jobWrapper.Key))
                    Pending.RecordJobDeleted(jobWrapper.Key);
            }
        }
        return true;
    }

    public List<TriggerKey> RemoveTriggers(IReadOnlyCollection<TriggerKey> triggerKeys)
    {
        var removed = new List<TriggerKey>(triggerKeys.Count);
        foreach (var triggerKey in triggerKeys)
        {
            if (RemoveTrigger(triggerKey, true, false, false))
                removed.Add(triggerKey);
        }
        return removed;
    }

    public List<TriggerKey> RemoveTriggers(GroupMatcher<TriggerKey> matcher)
    {
        var removed = new List<TriggerKey>();
        foreach (var triggerKey in GetTriggerKeys(matcher))
        {
            if (RemoveTrigger(triggerKey, true, false, false))
                removed.Add(triggerKey);
        }
        return removed;
    }

    public List<TriggerKey> GetTriggerKeys(GroupMatcher<TriggerKey> matcher)
    {
        var triggerKeys = new List<TriggerKey>();
        var op = matcher.CompareWithOperator;
        var val = matcher.CompareToValue;

        if (StringOperator.Equality.Equals(op))
        {
            // Each group appears once, so the combined list has no duplicate keys.
            triggerKeys.AddRange(TriggerKeysInGroup(val).Snapshot().Select(StoreKeys.ParseTriggerKey));
        }
        else
        {
            foreach (var group in AllTriggerGroupNames())
            {
                if (op.Evaluate(group, val))
                    triggerKeys.AddRange(TriggerKeysInGroup(group).Snapshot().Select(StoreKeys.ParseTriggerKey));
            }
        }
        return triggerKeys;
    }

    public bool ReplaceTrigger(TriggerKey triggerKey, IOperableTrigger trigger)
    {
        var old = FindTrigger(triggerKey);
        if (old == null)
            return false;

        // The replacement must belong to the same job, so the job's trigger links stay valid.
        if (!old.JobKey.Equals(trigger.JobKey))
            throw new JobPersistenceException("Новый триггер относится не к тому же заданию, что старый.");

        // The parent check runs before the old trigger is removed, so a missing parent leaves
        // everything unchanged.
        EnsureContinuationParentExists(trigger, null);

        var oldTrigger = old.Trigger;

        // Executions and dependants stay, so running firings and waiting continuations keep
        // pointing at this key.
        RemoveTrigger(triggerKey, false, true, true);

        // При ошибке добавления возвращается прежний триггер.
        try
        {
            AddTrigger(trigger, false, true);
        }
        catch (JobPersistenceException)
        {
            // The old trigger is added back through AddTrigger, so its state is worked out again
            // by PlaceScheduledTrigger rather than restored as it was.
            AddTrigger(oldTrigger, false, false);
            throw;
        }
        return true;
    }

    public bool UpdateTriggerDetails(TriggerKey triggerKey, TriggerDetailsUpdate update)
    {
        var tw = FindTrigger(triggerKey);
        if (tw == null)
            return false;

        // An update naming no field returns true with no change.
        bool hasChanges = TriggerUpdateAccessor.HasDescription(update)
            || TriggerUpdateAccessor.HasPriority(update)
            || TriggerUpdateAccessor.HasJobDataMap(update)
            || TriggerUpdateAccessor.HasCalendarName(update)
            || TriggerUpdateAccessor.HasMisfireInstruction(update)
            || TriggerUpdateAccessor.HasPreferredNode(update)
            || TriggerUpdateAccessor.HasExecutionGroup(update)
            || TriggerUpdateAccessor.HasRetryPolicy(update)
            || TriggerUpdateAccessor.HasOverlapPolicy(update);
        if (!hasChanges)
            return true;

        var trigger = tw.Trigger;
        // Both checks run before any assignment, so an update they reject leaves the trigger
        // unchanged.
        TriggerUpdateAccessor.EnsureMisfireInstructionMatchesFamily(update, trigger, triggerKey);
        TriggerUpdateAccessor.EnsureOverlapPolicyCanBeCarried(update, trigger, triggerKey);

        // A null calendar name is allowed and clears the calendar. A named calendar must exist.
        if (TriggerUpdateAccessor.HasCalendarName(update)
            && TriggerUpdateAccessor.CalendarName(update) != null
            && !CalendarExists(TriggerUpdateAccessor.CalendarName(update)!))
        {
            throw new JobPersistenceException("Календарь '" + TriggerUpdateAccessor.CalendarName(update) + "' не существует.");
        }

        if (TriggerUpdateAccessor.HasDescription(update))
            trigger.Description = TriggerUpdateAccessor.Description(update);

        // Priority is part of the index score, so an indexed trigger is removed and re-added with
        // its new priority.
        if (TriggerUpdateAccessor.HasPriority(update))
        {
            bool inTimeTriggers = TimeRemove(tw);
            trigger.Priority = TriggerUpdateAccessor.Priority(update);
            if (inTimeTriggers)
                TimeAdd(tw);
        }

        if (TriggerUpdateAccessor.HasJobDataMap(update))
        {
            // A null or empty map gives a fresh empty JobDataMap. Otherwise the given entries are
            // copied into a new map.
            trigger.JobDataMap = TriggerUpdateAccessor.JobDataMap(update) != null
                && TriggerUpdateAccessor.JobDataMap(update)!.Count > 0
                    ? new JobDataMap(TriggerUpdateAccessor.JobDataMap(update)!)
                    : new JobDataMap();
        }

        if (TriggerUpdateAccessor.HasCalendarName(update))
            trigger.CalendarName = TriggerUpdateAccessor.CalendarName(update);

        if (TriggerUpdateAccessor.HasMisfireInstruction(update))
            trigger.MisfireInstructionCode = TriggerUpdateAccessor.MisfireInstructionCode(update);

        if (TriggerUpdateAccessor.HasPreferredNode(update))
            trigger.PreferredNode = TriggerUpdateAccessor.PreferredNode(update);

        if (TriggerUpdateAccessor.HasExecutionGroup(update))
            trigger.ExecutionGroup = TriggerUpdateAccessor.ExecutionGroup(update);

        if (TriggerUpdateAccessor.HasRetryPolicy(update))
            trigger.RetryPolicy = TriggerUpdateAccessor.RetryPolicy(update);

        if (TriggerUpdateAccessor.HasOverlapPolicy(update))
            ((TriggerBase)trigger).OverlapPolicy = TriggerUpdateAccessor.OverlapPolicy(update);

        return true;
    }

    public IOperableTrigger? GetTrigger(TriggerKey triggerKey)
    {
        var tw = FindTrigger(triggerKey);
        // Returns a clone, or null when absent, so callers cannot change the cached trigger.
        return tw is null ? null : (IOperableTrigger)tw.Trigger.Clone();
    }

    public bool ContainsTrigger(TriggerKey triggerKey)
    {
        return TriggerExists(triggerKey);
    }

    public List<IOperableTrigger> GetTriggers(IReadOnlyCollection<TriggerKey> triggerKeys)
    {
        var triggers = new List<IOperableTrigger>(triggerKeys.Count);
        var seen = new HashSet<TriggerKey>(triggerKeys.Count);
        foreach (var triggerKey in triggerKeys)
        {
            // Duplicate keys in the request are returned once. Missing triggers are omitted.
            if (!seen.Add(triggerKey))
                continue;

            var wrapper = FindTrigger(triggerKey);
            if (wrapper != null)
                triggers.Add((IOperableTrigger)wrapper.Trigger.Clone());
        }
        return triggers;
    }

    public List<IOperableTrigger> GetTriggersForJob(JobKey jobKey)
    {
        return [.. GetTriggerWrappersForJob(jobKey).Select(wrapper => (IOperableTrigger)wrapper.Trigger.Clone())];
    }

    public TriggerState GetTriggerState(TriggerKey triggerKey)
    {
        var tw = FindTrigger(triggerKey);
        // An unknown key reports None.
        if (tw == null)
            return TriggerState.None;

        return ToTriggerState(tw);
    }

    /// <summary>
    /// Состояние для Quartz — по сохранённому состоянию триггера и наличию его исполнения.
    /// </summary>
    private TriggerState ToTriggerState(TriggerWrapper tw)
        => TriggerStateResolver.Resolve(tw.State, HasExecution(tw.TriggerKey));

    public bool ResetTriggerFromErrorState(TriggerKey triggerKey)
    {
        var tw = FindTrigger(triggerKey);
        // Only a trigger in Error can be reset. Any other state returns false without change.
        if (tw == null || tw.State != StoredTriggerState.Error)
            return false;

        // Продолжение, возвращённое из ошибки, срабатывает само по себе: связь с родителем
        // снимается.
        if (!tw.Trigger.Continuation.IsNone)
        {
            // The parent link is dropped, and the next fire time becomes the later of the start
            // time and now, so the trigger can fire on its own.
            ForgetContinuation(tw);
            var nowUtc = Now;
            tw.Trigger.NextFireTimeUtc = tw.Trigger.StartTimeUtc > nowUtc ? tw.Trigger.StartTimeUtc : nowUtc;
        }

        // Only the trigger's own group pause is checked here. Otherwise it becomes Waiting and is
        // indexed.
        if (PausedTriggerGroups.Contains(triggerKey.Group))
        {
            tw.State = StoredTriggerState.Paused;
        }
        else
        {
            tw.State = StoredTriggerState.Waiting;
            TimeAdd(tw);
        }
        return true;
    }

    public List<TriggerKey> ResetTriggersFromErrorState(IReadOnlyCollection<TriggerKey> triggerKeys)
    {
        var reset = new List<TriggerKey>(triggerKeys.Count);
        foreach (var triggerKey in triggerKeys)
        {
            if (ResetTriggerFromErrorState(triggerKey))
                reset.Add(triggerKey);
        }
        return reset;
    }

    private void SetAllTriggersOfJobToState(JobKey jobKey, StoredTriggerState state)
    {
        foreach (var tw in GetTriggerWrappersForJob(jobKey))
        {
            // Awaiting continuations keep their state. Setting Waiting keeps index entries, while
            // any other state removes the trigger from the index.
            if (tw.State != StoredTriggerState.Awaiting)
            {
                tw.State = state;
                if (state != StoredTriggerState.Waiting)
                    TimeRemove(tw);
            }
        }
    }

    // --------------------------------------------------------------- календари

    private ICalendar? FindCalendar(string name)
    {
        // Each lookup deserializes the stored text, so every caller gets its own calendar
        // instance.
        var json = CalendarsByName.Get(name);
        return json != null ? _ctx.Codec.DeserializeCalendar(json) : null;
    }

    private bool CalendarExists(string name) => CalendarsByName.Contains(name);

    private List<string> CalendarNames() => [.. CalendarsByName.All().Keys];

    public bool ContainsCalendar(string name) => CalendarExists(name);

    public ICalendar? GetCalendar(string name) => FindCalendar(name);

    public void AddCalendar(string calendarName, ICalendar calendar, bool replace, bool updateTriggers)
    {
        // A clone is stored and used for the trigger update, so later changes by the caller do not
        // leak in.
        calendar = calendar.Clone();
        var existing = CalendarsByName.Get(calendarName);
        if (existing != null && !replace)
            throw new ObjectAlreadyExistsException("Календарь с именем '" + calendarName + "' уже существует.");

        CalendarsByName.Set(calendarName, _ctx.Codec.SerializeCalendar(calendar));

        // Triggers are recomputed only when an existing calendar is replaced and the caller asks
        // for it. Only triggers that were indexed are re-indexed.
        if (existing != null && updateTriggers)
        {
            foreach (var tw in GetTriggerWrappersForCalendar(calendarName))
            {
                var inTimeTriggers = TimeRemove(tw);
                tw.Trigger.UpdateWithNewCalendar(calendar, MisfireThreshold);
                if (inTimeTriggers)
                    TimeAdd(tw);
            }
        }
    }

    public bool RemoveCalendar(string name)
    {
        // The committed calendar index is checked against each trigger as this session sees it,
        // so triggers removed earlier in the session (as Clear does) no longer hold the calendar.
        if (GetTriggerWrappersForCalendar(name).Count > 0)
            throw new JobPersistenceException("Календарь нельзя удалить, пока на него ссылается триггер!");

        // Returns whether the calendar existed.
        return CalendarsByName.Remove(name);
    }

    // --------------------------------------------------------------- сведения о паузе

    internal static PauseInfo? RecordPause(PauseDetails? details, DateTimeOffset pausedAtUtc)
    {
        // Pause information is kept only when a reason or a requester is given. Reason is cut to
        // MaxReasonLength (250) characters and requester to MaxRequestedByLength (200).
        if (details is null
            || (string.IsNullOrWhiteSpace(details.Reason) && string.IsNullOrWhiteSpace(details.RequestedBy)))
            return null;

        // Example: a reason of only spaces and a null requester give no PauseInfo. A longer reason
        // is cut by Truncate.
        return new PauseInfo(Truncate(details.Reason, PauseDetails.MaxReasonLength),
            Truncate(details.RequestedBy, PauseDetails.MaxRequestedByLength), pausedAtUtc);
    }

    /// <summary>
    /// Обрезает строку до <paramref name="maxLength"/> UTF-16 символов, не разрывая
    /// суррогатные пары; пустая строка даёт <c>null</c>.
    /// </summary>
    internal static string? Truncate(string? value, int maxLength)
    {
        // Null, empty or whitespace-only text gives null. Text within the limit is returned as is.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (value.Length <= maxLength)
            return value;

        var rest = value.AsSpan();
        var length = 0;
        while (!rest.IsEmpty)
        {
            // Whole runes are counted, so a surrogate pair is kept or dropped as a unit. Example:
            // with limit 3, "ab" plus an emoji plus "c" reaches 4 at the emoji and returns "ab".
            Rune.DecodeFromUtf16(rest, out _, out var consumed);
            if (length + consumed > maxLength)
                break;
            length += consumed;
            rest = rest[consumed..];
        }
        return value[..length];
    }

    // --------------------------------------------------------------- узлы кластера

    private TrackedHash Nodes => Hash(Keys.Nodes);

    /// <summary>
    /// A node record is the last check-in time and the check-in interval, both as invariant tick
    /// counts joined by a pipe. ParseNode reads the same form back.
    /// </summary>
    private static string FormatNode(DateTimeOffset checkIn, TimeSpan interval) =>
        string.Create(CultureInfo.InvariantCulture, $"{checkIn.UtcTicks}|{interval.Ticks}");

    private static NodeRecord ParseNode(string value)
    {
        var parts = value.Split('|');
        return new NodeRecord(
            new DateTimeOffset(long.Parse(parts[0], CultureInfo.InvariantCulture), TimeSpan.Zero),
            TimeSpan.FromTicks(long.Parse(parts[1], CultureInfo.InvariantCulture)));
    }

    public void CheckIn(string instanceId, TimeSpan interval)
    {
        // The check-in time comes from the session clock when it is queued, not from when Commit
        // runs.
        Nodes.Set(instanceId, FormatNode(Now, interval));
    }

    public void CheckOut(string instanceId)
    {
        Nodes.Remove(instanceId);
    }

    private bool IsNodeLive(string instanceId, TimeSpan failureThreshold)
    {
        // This node always counts as live. Another node is live while its last check-in is no
        // older than the threshold, and a node with no record is not live.
        if (string.Equals(instanceId, InstanceId, StringComparison.Ordinal))
            return true;

        var value = Nodes.Get(instanceId);
        return value != null && Now - ParseNode(value).LastCheckInUtc <= failureThreshold;
    }

    public List<ClusterNode> QueryClusterNodes(TimeSpan failureThreshold)
    {
        var now = Now;
        var nodes = new List<ClusterNode>();
        var selfListed = false;

        // Nodes are listed in ordinal order of instance id, with this node moved to the front.
        foreach (var (instanceId, value) in Nodes.All().OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var record = ParseNode(value);
            var isSelf = string.Equals(instanceId, InstanceId, StringComparison.Ordinal);
            var sinceCheckIn = now - record.LastCheckInUtc;
            // Example with a 15 s interval and a 60 s threshold: a check-in 10 s ago is Alive, 30
            // s ago is Overdue, and 90 s ago is Failed. This node is always Alive.
            var state = isSelf || sinceCheckIn <= record.CheckInInterval
                ? ClusterNodeState.Alive
                : sinceCheckIn <= failureThreshold
                    ? ClusterNodeState.Overdue
                    : ClusterNodeState.Failed;
            var node = new ClusterNode(instanceId, record.LastCheckInUtc, record.CheckInInterval, state, isSelf);

            if (isSelf)
            {
                selfListed = true;
                nodes.Insert(0, node);
            }
            else
            {
                nodes.Add(node);
            }
        }

        // A node that has not yet checked in is still listed, as Alive with no check-in data.
        if (!selfListed)
            nodes.Insert(0, new ClusterNode(InstanceId, null, null, ClusterNodeState.Alive, true));

        return nodes;
    }

    /// <summary>
    /// Возвращает в расписание работу узлов, не отмечавшихся дольше
    /// <paramref name="failureThreshold"/>; с <paramref name="includeOrphans"/> — и узлов,
    /// которых нет в списке, но за которыми числятся срабатывания.
    /// </summary>
    public int RecoverFailedNodes(TimeSpan failureThreshold, bool includeOrphans = false)
    {
        var now = Now;
        var failed = new List<string>();

        // This node is never treated as failed.
        foreach (var (instanceId, value) in Nodes.All())
        {
            if (string.Equals(instanceId, InstanceId, StringComparison.Ordinal))
                continue;

            if (now - ParseNode(value).LastCheckInUtc > failureThreshold)
                failed.Add(instanceId);
        }

        // Orphans are instances that hold acquisitions or executions but have no node record. Each
        // is added only once.
        if (includeOrphans)
        {
            var known = new HashSet<string>(Nodes.All().Keys, StringComparer.Ordinal) { InstanceId };
            foreach (var instanceId in InstancesWithFiredTriggers())
            {
                if (!known.Contains(instanceId) && !failed.Contains(instanceId))
                    failed.Add(instanceId);
            }
        }

        foreach (var instanceId in failed)
        {
            Logger.LogWarning("Узел {FailedInstanceId} кластера считается упавшим: его работа возвращается в расписание", instanceId);
            // Each failed instance's work is recovered before its node record is removed, and both
            // changes commit together.
            RecoverInstance(instanceId, false);
            Nodes.Remove(instanceId);
        }

        if (failed.Count > 0)
            Pending.RecordSchedulingChange();

        return failed.Count;
    }

    private IEnumerable<string> InstancesWithFiredTriggers()
    {
        var instances = new HashSet<string>(StringComparer.Ordinal);

        // Acquisitions come from the committed Acquired set, and each is confirmed against the
        // session's trigger before its node is counted.
        foreach (var value in _db.SetMembers(Keys.Acquired))
        {
            var tw = FindTrigger(StoreKeys.ParseTriggerKey(value.ToString()));
            if (tw != null && tw.State == StoredTriggerState.Acquired && tw.AcquiredBy is { } acquiredBy)
                instances.Add(acquiredBy);
        }

        foreach (var triggerValue in ExecutingTriggers.Snapshot())
        {
            foreach (var value in Executions(StoreKeys.ParseTriggerKey(triggerValue)).All().Values)
                instances.Add(StoreCodec.DeserializeFireInstance(value).SchedulerInstanceId);
        }

        return instances;
    }

    public void RecoverInstance(string instanceId, bool isOwnInstance)
    {
        // Зарезервированные узлом триггеры возвращаются в очередь.
        foreach (var value in _db.SetMembers(Keys.Acquired))
        {
            var tw = FindTrigger(StoreKeys.ParseTriggerKey(value.ToString()));
            if (tw != null && tw.State == StoredTriggerState.Acquired
                && string.Equals(tw.AcquiredBy, instanceId, StringComparison.Ordinal))
            {
                tw.State = StoredTriggerState.Waiting;
                tw.AcquiredBy = null;
                TimeAdd(tw);
            }
        }

        // Recovery triggers are numbered from the current ticks and counted up, so their names
        // differ within one recovery.
        var recoveryNumber = Now.UtcTicks;
        var recoveredTriggers = new HashSet<TriggerKey>();
        var unblockedJobs = new HashSet<JobKey>();

        foreach (var triggerValue in ExecutingTriggers.Snapshot())
        {
            var triggerKey = StoreKeys.ParseTriggerKey(triggerValue);
            foreach (var (fireInstanceId, value) in Executions(triggerKey).All())
            {
                var entry = StoreCodec.DeserializeFireInstance(value);
                if (!string.Equals(entry.SchedulerInstanceId, instanceId, StringComparison.Ordinal))
                    continue;

                // Each execution of the instance is released. A job that requests recovery gets a
                // one-off trigger, and blocked or held triggers are freed.
                ReleaseExecution(triggerKey, fireInstanceId);
                recoveredTriggers.Add(triggerKey);

                var jobWrapper = FindJob(entry.JobKey);
                if (jobWrapper == null)
                    continue;

                var job = jobWrapper.JobDetail;
                if (job.RequestsRecovery)
                    ScheduleRecoveryTrigger(instanceId, triggerKey, entry, job, recoveryNumber++);

                if (job.ConcurrentExecutionDisallowed)
                    unblockedJobs.Add(job.Key);
                else
                    ReleaseOverlapBlock(triggerKey);
            }
        }

        // Triggers of non-concurrent jobs are unblocked once per job, after all of its executions
        // are released.
        foreach (var jobKey in unblockedJobs)
        {
            BlockedJobs.Remove(StoreKeys.Member(jobKey));
            foreach (var tw in GetTriggerWrappersForJob(jobKey))
            {
                if (tw.State == StoredTriggerState.Blocked)
                {
                    tw.State = StoredTriggerState.Waiting;
                    TimeAdd(tw);
                }
                else if (tw.State == StoredTriggerState.PausedBlocked)
                {
                    tw.State = StoredTriggerState.Paused;
                }
            }
        }

        // Завершённые триггеры без оставшихся исполнений удаляются.
        foreach (var triggerKey in recoveredTriggers)
        {
            var tw = FindTrigger(triggerKey);
            // A completed trigger, or one with no fire time left, is removed once its last
            // execution is gone, as its completion would have removed it.
            if (tw != null && (tw.State == StoredTriggerState.Complete || tw.Trigger.NextFireTimeUtc == null)
                && !HasExecution(triggerKey))
                RemoveTrigger(triggerKey, true, false, false);
        }

        Logger.LogInformation("Работа узла {InstanceId} возвращена в расписание", instanceId);
    }

    private void ScheduleRecoveryTrigger(string failedInstanceId, TriggerKey originalKey,
        FireInstanceEntry entry, IJobDetail job, long number)
    {
        // The original trigger may already be gone. Then the default priority and an empty data
        // map are used.
        var original = FindTrigger(originalKey)?.Trigger;
        // The recovery group is the one TriggersFired reports as Recovering. The trigger starts at
        // the original fire time, keeps the original priority or uses the default one when the original
        // is gone, and AddTrigger throws if the name already exists.
        var recovery = (IOperableTrigger)TriggerBuilder.Create()
            .WithIdentity(
                "recover_" + failedInstanceId + "_" + number.ToString(CultureInfo.InvariantCulture),
                SchedulerConstants.DefaultRecoveryGroup)
            .ForJob(job.Key)
            .StartAt(entry.FireTimeUtc)
            .WithPriority(original != null ? original.Priority : TriggerConstants.DefaultPriority)
            .Build();

        // The original trigger's data is copied, and the failed trigger's name, group and fire
        // times are added under the scheduler's recovery keys.
        var originalData = original?.JobDataMap;
        var jobData = originalData != null ? QuartzInternals.CloneMap(originalData) : new JobDataMap();
        jobData[SchedulerConstants.FailedJobOriginalTriggerName] = originalKey.Name;
        jobData[SchedulerConstants.FailedJobOriginalTriggerGroup] = originalKey.Group;
        jobData[SchedulerConstants.FailedJobOriginalTriggerFireTime] =
            entry.FireTimeUtc.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        if (entry.ScheduledFireTimeUtc is { } scheduled)
        {
            jobData[SchedulerConstants.FailedJobOriginalTriggerScheduledFireTime] =
                scheduled.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        }

        recovery.JobDataMap = jobData;
        // The first fire time is computed without a calendar, and AddTrigger then places the
        // trigger like any new one.
        recovery.MisfireInstructionCode = SimpleTriggerFireNow;
        recovery.ComputeFirstFireTimeUtc(null);
        AddTrigger(recovery, false, false);
    }

    /// <summary>
    /// Триггер, закреплённый за другим живым узлом, этот узел не берёт.
    /// </summary>
    private bool CanAcquire(IOperableTrigger trigger)
    {
        // A trigger with no pin, an empty node, or a pin to this node is always taken.
        var preferredNode = trigger.PreferredNode;
        if (preferredNode.IsNone || preferredNode.Node == null
            || string.Equals(preferredNode.Node, InstanceId, StringComparison.Ordinal))
            return true;

        // A trigger pinned to another node is taken only when that node has not checked in within
        // the failure threshold.
        return !IsNodeLive(preferredNode.Node, _ctx.Options.NodeFailureThreshold);
    }

    private void ClaimPinForFiring(TriggerWrapper tw, IOperableTrigger copy)
    {
        var preferredNode = tw.Trigger.PreferredNode;
        // Only automatic pins move to this node. A pin naming a node explicitly stays as it is.
        var unclaimed = preferredNode.IsAutomatic && preferredNode.Node == null;
        var claimedElsewhere = preferredNode.IsAutomatic && preferredNode.Node != null
            && !string.Equals(preferredNode.Node, InstanceId, StringComparison.Ordinal);
        if (!unclaimed && !claimedElsewhere)
            return;

        // Both the stored trigger and the copy handed to the job get the claim, so the claim is
        // committed and visible to the running job.
        var claimed = ClaimedPin(InstanceId);
        tw.Trigger.PreferredNode = claimed;
        copy.PreferredNode = claimed;
    }

    private static PreferredNode ClaimedPin(string instanceId) => _claimedBy(instanceId);

    private static Func<string, PreferredNode> CreateClaimFactory()
    {
        // The static ClaimedBy method is looked up across public and non-public members. When it
        // is not found, PreferredNode.For is used.
        var method = typeof(PreferredNode).GetMethod(
            "ClaimedBy", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (method != null)
            return (Func<string, PreferredNode>)Delegate.CreateDelegate(typeof(Func<string, PreferredNode>), method);

        return PreferredNode.For;
    }

    // --------------------------------------------------------------- продолжения

    private void AddContinuation(TriggerKey parent, TriggerWrapper tw)
    {
        ContinuationsOf(parent).Add(StoreKeys.Member(tw.TriggerKey));
    }

    private void RemoveContinuation(TriggerWrapper tw)
    {
        // The parent is read from the trigger's own continuation. After ForgetContinuation clears
        // it this does nothing, which is why callers detach first.
        var parent = tw.Trigger.Continuation.Parent;
        if (parent != null)
            ContinuationsOf(parent).Remove(StoreKeys.Member(tw.TriggerKey));
    }

    private List<TriggerWrapper> AwaitingOn(TriggerKey parent)
    {
        var triggers = new List<TriggerWrapper>();
        foreach (var value in ContinuationsOf(parent).Snapshot())
        {
            // Members whose trigger no longer exists are skipped.
            var wrapper = FindTrigger(StoreKeys.ParseTriggerKey(value));
            if (wrapper != null)
                triggers.Add(wrapper);
        }
        return triggers;
    }

    private void SettleContinuations(TriggerKey parent, ExecutionOutcome outcome)
    {
        // An outcome with no matching condition leaves every continuation waiting.
        if (ConditionFor(outcome) is not { } condition)
            return;

        foreach (var tw in AwaitingOn(parent))
        {
            if (tw.State != StoredTriggerState.Awaiting)
                continue;

            // The When value is tested as flags. Example: OnSuccess combined with OnFailure is
            // released by a Failed outcome and discarded by a Vetoed one.
            if (tw.Trigger.Continuation.When.HasFlag(condition))
                ReleaseContinuation(tw);
            else
                DiscardContinuation(tw);
        }
    }

    private void SettleContinuationsOfDeletedParent(TriggerKey parent)
    {
        foreach (var tw in AwaitingOn(parent))
        {
            if (tw.State != StoredTriggerState.Awaiting)
                continue;

            // Only an OnAnyOutcome continuation runs after its parent is deleted. The others move to
            // Error.
            if (tw.Trigger.Continuation.When == ContinuationCondition.OnAnyOutcome)
            {
                ReleaseContinuation(tw);
            }
            else
            {
                RemoveContinuation(tw);
                tw.State = StoredTriggerState.Error;
                Logger.LogWarning(
                    "Триггер {TriggerKey} переведён в состояние Error: удалён триггер, срабатывание которого он ждал",
                    tw.TriggerKey);
                Pending.RecordTriggerInError(tw.TriggerKey);
            }
        }
    }

    private void ReleaseContinuation(TriggerWrapper tw)
    {
        // The trigger is detached from the parent before ForgetContinuation clears the parent link
        // that RemoveContinuation needs.
        RemoveContinuation(tw);

        ICalendar? calendar = null;
        var calendarName = tw.Trigger.CalendarName;
        if (calendarName != null)
            calendar = FindCalendar(calendarName);

        if (ReleaseFireTime(tw.Trigger, calendar, Now) is not { } fireTime)
        {
            DiscardContinuation(tw);
            return;
        }

        ForgetContinuation(tw);
        tw.Trigger.NextFireTimeUtc = fireTime;
        // The released trigger is placed like a new one, so a paused group or blocked job keeps it
        // out of the index.
        PlaceScheduledTrigger(tw);
        Pending.RecordSchedulingChange();
    }

    private static void ForgetContinuation(TriggerWrapper tw)
    {
        if (tw.Trigger is TriggerBase triggerBase)
            triggerBase.Continuation = Continuation.None;
    }

    private void DiscardContinuation(TriggerWrapper tw)
    {
        RemoveContinuation(tw);
        // Discarding is recursive, and continuations waiting on this one are discarded in turn.
        Pending.RecordFinalized(tw.Trigger);
        // Dependants are kept by RemoveTrigger and discarded by the loop below. A deleted chain
        // therefore never releases OnAnyOutcome continuations.
        RemoveTrigger(tw.TriggerKey, true, false, true);

        foreach (var dependant in AwaitingOn(tw.TriggerKey))
        {
            if (dependant.State == StoredTriggerState.Awaiting)
                DiscardContinuation(dependant);
        }
    }

    /// <summary>
    /// Outcomes without a mapping give null, and SettleContinuations then does nothing.
    /// </summary>
    private static ContinuationCondition? ConditionFor(ExecutionOutcome outcome) => outcome switch
    {
        ExecutionOutcome.Succeeded => ContinuationCondition.OnSuccess,
        ExecutionOutcome.Failed => ContinuationCondition.OnFailure,
        ExecutionOutcome.Cancelled => ContinuationCondition.OnCancellation,
        ExecutionOutcome.Vetoed => ContinuationCondition.OnVeto,
        _ => null,
    };

    /// <summary>
    /// Время запуска продолжения: не раньше начала триггера, с учётом календаря; <c>null</c>,
    /// если подходящего времени нет до конца триггера.
    /// </summary>
    private static DateTimeOffset? ReleaseFireTime(ITrigger trigger, ICalendar? calendar, DateTimeOffset now)
    {
        // Example: a start of 09:00 at 10:00 gives 10:00, moved to the calendar's next included
        // time if needed. No included time, or one after the end time, gives null.
        var fireTime = trigger.StartTimeUtc > now ? trigger.StartTimeUtc : now;
        if (calendar != null && !calendar.IsTimeIncluded(fireTime))
        {
            try
            {
                fireTime = calendar.GetNextIncludedTimeUtc(fireTime);
            }
            catch (SchedulerException)
            {
                return null;
            }
        }

        if (trigger.EndTimeUtc is { } end && fireTime > end)
            return null;

        return fireTime;
    }

    // --------------------------------------------------------------- исполнения

    private void ClearExecutions(TriggerKey key)
    {
        // The executions hash is cleared only when the trigger was marked executing.
        if (ExecutingTriggers.Remove(StoreKeys.Member(key)))
            Executions(key).Clear();
    }

    private void ReleaseExecution(TriggerKey triggerKey, string fireInstanceId)
    {
        var executions = Executions(triggerKey);
        // The executing mark goes only when this removal empties the trigger's executions.
        // Checking that loads the full hash.
        if (executions.Remove(fireInstanceId) && executions.All().Count == 0)
            ExecutingTriggers.Remove(StoreKeys.Member(triggerKey));
    }

    // --------------------------------------------------------------- вложенные типы

    private readonly record struct NodeRecord(DateTimeOffset LastCheckInUtc, TimeSpan CheckInInterval);

    /// <summary>
    /// Original is the job JSON as read at load time, or null when the key was absent. Commit
    /// compares against it.
    /// </summary>
    private sealed class JobSlot
    {
        public JobWrapper? Value { get; set; }
        public string? Original { get; set; }
    }

    /// <summary>
    /// The Original fields record the fingerprint, calendar and Acquired membership at load time.
    /// Commit diffs against them.
    /// </summary>
    private sealed class TriggerSlot
    {
        public TriggerWrapper? Value { get; set; }
        public string? Original { get; set; }
        public string? OriginalCalendar { get; set; }
        public bool OriginalAcquired { get; set; }
    }

    /// <summary>
    /// Only Fields is always set. The other reads are created only in full mode and are null in
    /// lean mode.
    /// </summary>
    private sealed record TriggerReads(TriggerKey Key, Task<HashEntry[]> Fields)
    {
        public Task<double?>? TimeScore { get; set; }
        public Task<bool>? Executing { get; set; }
        public Task<RedisValue>? Failure { get; set; }
        public Task<HashEntry[]>? Executions { get; set; }
        public Task<RedisValue[]>? Continuations { get; set; }
        public Task<bool>? InGroup { get; set; }
    }

    /// <summary>
    /// Only Json is always set. The trigger list and flags are read only in full mode.
    /// </summary>
    private sealed record JobReads(JobKey Key, Task<RedisValue> Json)
    {
        public Task<RedisValue[]>? Triggers { get; set; }
        public Task<bool>? Blocked { get; set; }
        public Task<bool>? Resumed { get; set; }
        public Task<bool>? InGroup { get; set; }
    }

    /// <summary>
    /// Carries the resolved state, and a pause only when the trigger is actually paused, from
    /// CollectMatchingTrigger to the header mapping.
    /// </summary>
    private readonly record struct TriggerMatch(IOperableTrigger Trigger, TriggerState State, PauseInfo? Pause);
}
