using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quartz;
using Quartz.Extensibility;
using Quartz.Impl;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
/// Преобразование записей задания, триггера, календаря, состояния приостановки и
/// экземпляра выполнения в форму хранения и обратно. Запись задания сохраняется
/// в тексте с указанием типа задания.
/// </summary>
/// <param name="typeLoader">Загрузчик типа задания.</param>
internal sealed class StoreCodec(ITypeLoader typeLoader)
{
    /// <summary>
    /// Shared by every instance; camel-case names and omitted null members define the stored text,
    /// so changing either breaks reading of records already written.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Job data maps, triggers and calendars go through the Quartz JSON object serializer, as UTF-8
    /// bytes turned into text.
    /// </summary>
    private readonly IObjectSerializer _serializer = new SystemTextJsonObjectSerializer();

    /// <summary>
    /// Преобразует запись задания в текст формы хранения.
    /// </summary>
    /// <param name="job">Запись задания.</param>
    /// <returns>Текст формы хранения.</returns>
    public string SerializeJob(IJobDetail job)
    {
        // The type must resolve here so its assembly-qualified name can be stored; an unloadable
        // type fails the write instead of storing a record that cannot be read back.
        if (!job.JobType.TryResolve(out Type? jobType))
        {
            throw new JobPersistenceException($"Тип задания {job.Key} не удалось загрузить");
        }

        JobRecord record = new()
        {
            Group = job.Key.Group,
            Name = job.Key.Name,
            Description = job.Description,
            TypeName = jobType.AssemblyQualifiedName!,
            Durable = job.Durable,
            PersistData = job.PersistJobDataAfterExecution,
            NonConcurrent = job.ConcurrentExecutionDisallowed,
            Recovery = job.RequestsRecovery,
            Data = Encoding.UTF8.GetString(_serializer.Serialize(job.JobDataMap)),
        };

        // Null Description and Data are left out of the stored text by the shared options.
        return JsonSerializer.Serialize(record, _json);
    }

    /// <summary>
    /// Восстанавливает запись задания из текста формы хранения.
    /// </summary>
    /// <param name="json">Текст формы хранения.</param>
    /// <returns>Восстановленная запись задания.</returns>
    public IJobDetail DeserializeJob(string json)
    {
        // The null-forgiving operator assumes the stored text is a JSON object; the literal null
        // would give a null record and fail on the next line.
        JobRecord record = JsonSerializer.Deserialize<JobRecord>(json, _json)!;
        JobKey key = new(record.Name, record.Group);
        // Type.GetType is tried first; the type loader is only asked when the name does not
        // resolve in the current context, and neither finding the type raises
        // JobPersistenceException.
        Type type = Type.GetType(record.TypeName, throwOnError: false)
            ?? typeLoader?.LoadType(record.TypeName)
            ?? throw new JobPersistenceException($"Тип задания {key} не найден: {record.TypeName}");

        // A record without Data reads back as an empty map.
        JobDataMap data = _serializer.Deserialize<JobDataMap>(Encoding.UTF8.GetBytes(record.Data ?? "{}"));

        // Description may be null despite the null-forgiving operator, since a null description is
        // omitted when written.
        return new StoredJobDetail(
            key,
            record.Description!,
            new JobType(type),
            data,
            record.Durable,
            record.PersistData,
            record.NonConcurrent,
            record.Recovery);
    }

    private sealed class JobRecord
    {
        public string Group { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string? Description { get; set; }

        public string TypeName { get; set; } = string.Empty;

        public bool Durable { get; set; }

        public bool PersistData { get; set; }

        public bool NonConcurrent { get; set; }

        public bool Recovery { get; set; }

        public string? Data { get; set; }
    }

    /// <summary>
    /// Запись триггера в форму хранения.
    /// </summary>
    /// <param name="trigger">Оперативный триггер.</param>
    /// <returns>Текст формы хранения.</returns>
    public string SerializeTrigger(IOperableTrigger trigger) =>
        Encoding.UTF8.GetString(_serializer.Serialize(trigger));

    /// <summary>
    /// Запись триггера из формы хранения.
    /// </summary>
    /// <param name="json">Текст формы хранения.</param>
    /// <returns>Восстановленный триггер.</returns>
    public IOperableTrigger DeserializeTrigger(string json) =>
        _serializer.Deserialize<IOperableTrigger>(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Запись календаря.
    /// </summary>
    /// <param name="calendar">Календарь.</param>
    /// <returns>Текст формы хранения.</returns>
    public string SerializeCalendar(ICalendar calendar) =>
        Encoding.UTF8.GetString(_serializer.Serialize(calendar));

    /// <summary>
    /// Запись календаря.
    /// </summary>
    /// <param name="json">Текст формы хранения.</param>
    /// <returns>Восстановленный календарь.</returns>
    public ICalendar DeserializeCalendar(string json) =>
        _serializer.Deserialize<ICalendar>(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Separate from PauseInfo so the stored shape stays fixed when PauseInfo changes.
    /// </summary>
    private sealed record PauseRecord(string? Reason, string? RequestedBy, DateTimeOffset PausedAtUtc);

    /// <summary>
    /// Запись состояния приостановки.
    /// </summary>
    /// <param name="pause">Состояние приостановки.</param>
    /// <returns>Текст формы хранения; пустой текст для возобновлённого состояния.</returns>
    public static string SerializePause(PauseInfo? pause) =>
        pause is null
            ? string.Empty
            : JsonSerializer.Serialize(new PauseRecord(pause.Reason, pause.RequestedBy, pause.PausedAtUtc), _json);

    /// <summary>
    /// Запись состояния приостановки.
    /// </summary>
    /// <param name="json">Текст формы хранения; пустой — состояние возобновлено.</param>
    /// <returns>Состояние приостановки; пустое — когда элемент не имел состояния.</returns>
    public static PauseInfo? DeserializePause(string json)
    {
        // An empty value marks a resumed item, matching SerializePause for null; both null and
        // empty text give null.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        PauseRecord record = JsonSerializer.Deserialize<PauseRecord>(json, _json)!;
        return new PauseInfo(record.Reason, record.RequestedBy, record.PausedAtUtc);
    }

    private sealed class FireInstanceRecord
    {
        public string JobGroup { get; set; } = string.Empty;

        public string JobName { get; set; } = string.Empty;

        public DateTimeOffset FireTimeUtc { get; set; }

        public DateTimeOffset? ScheduledFireTimeUtc { get; set; }

        public string? ExecutionGroup { get; set; }

        public string SchedulerInstanceId { get; set; } = string.Empty;

        public int? Progress { get; set; }

        public string? ProgressMessage { get; set; }
    }

    /// <summary>
    /// Запись экземпляра выполнения задания.
    /// </summary>
    /// <param name="entry">Запись экземпляра.</param>
    /// <returns>Текст формы хранения.</returns>
    public static string SerializeFireInstance(FireInstanceEntry entry)
    {
        FireInstanceRecord record = new()
        {
            JobGroup = entry.JobKey.Group,
            JobName = entry.JobKey.Name,
            FireTimeUtc = entry.FireTimeUtc,
            ScheduledFireTimeUtc = entry.ScheduledFireTimeUtc,
            ExecutionGroup = entry.ExecutionGroup,
            SchedulerInstanceId = entry.SchedulerInstanceId,
            Progress = entry.Progress,
            ProgressMessage = entry.ProgressMessage,
        };

        return JsonSerializer.Serialize(record, _json);
    }

    /// <summary>
    /// Запись экземпляра выполнения задания.
    /// </summary>
    /// <param name="json">Текст формы хранения.</param>
    /// <returns>Запись экземпляра.</returns>
    public static FireInstanceEntry DeserializeFireInstance(string json)
    {
        // The key is rebuilt with name first, as the JobKey constructor expects, though the record
        // stores group first.
        FireInstanceRecord record = JsonSerializer.Deserialize<FireInstanceRecord>(json, _json)!;
        return new FireInstanceEntry(
            new JobKey(record.JobName, record.JobGroup),
            record.FireTimeUtc,
            record.ScheduledFireTimeUtc,
            record.ExecutionGroup,
            record.SchedulerInstanceId,
            record.Progress,
            record.ProgressMessage);
    }

    /// <summary>
    /// Момент времени в тактах для индекса срабатываний.
    /// </summary>
    /// <param name="value">Момент времени.</param>
    /// <returns>Текстовое представление тактов.</returns>
    public static string Ticks(DateTimeOffset value) =>
        value.UtcTicks.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Момент времени из тактов индекса срабатываний.
    /// </summary>
    /// <param name="value">Текстовое представление тактов.</param>
    /// <returns>Момент времени.</returns>
    public static DateTimeOffset FromTicks(string value) =>
        new(long.Parse(value, CultureInfo.InvariantCulture), TimeSpan.Zero);
}
