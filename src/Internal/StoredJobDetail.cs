using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
/// Снимок описания задания, записанный в хранилище.
/// </summary>
/// <param name="key">Ключ задания.</param>
/// <param name="description">Описание задания.</param>
/// <param name="jobType">Тип задания.</param>
/// <param name="jobDataMap">Данные задания.</param>
/// <param name="durable">Признак сохранения после удаления последнего триггера.</param>
/// <param name="persistJobDataAfterExecution">Сохранять данные после выполнения.</param>
/// <param name="concurrentExecutionDisallowed">Запрет одновременного выполнения.</param>
/// <param name="requestsRecovery">Запрос восстановления после сбоя.</param>
internal sealed class StoredJobDetail(
    JobKey key,
    string description,
    JobType jobType,
    JobDataMap jobDataMap,
    bool durable,
    bool persistJobDataAfterExecution,
    bool concurrentExecutionDisallowed,
    bool requestsRecovery)
    : IJobDetail
{
    /// <summary>
    /// Immutable snapshot: every property is set once from the constructor, so a changed record is
    /// always a new instance.
    /// </summary>
    public JobKey Key { get; } = key;

    public string Description { get; } = description;

    public JobType JobType { get; } = jobType;

    /// <summary>
    /// WithJobData keeps the given map as is, while Clone copies it through
    /// QuartzInternals.CloneMap, so only Clone isolates the copy from later map edits.
    /// </summary>
    public JobDataMap JobDataMap { get; } = jobDataMap;

    public bool Durable { get; } = durable;

    public bool PersistJobDataAfterExecution { get; } = persistJobDataAfterExecution;

    public bool ConcurrentExecutionDisallowed { get; } = concurrentExecutionDisallowed;

    public bool RequestsRecovery { get; } = requestsRecovery;

    /// <summary>
    /// Замена данных задания.
    /// </summary>
    /// <param name="jobDataMap">Новые данные задания.</param>
    /// <returns>Копия записи с новыми данными.</returns>
    public IJobDetail WithJobData(JobDataMap jobDataMap) => new StoredJobDetail(
        Key,
        Description,
        JobType,
        jobDataMap,
        Durable,
        PersistJobDataAfterExecution,
        ConcurrentExecutionDisallowed,
        RequestsRecovery);

    /// <summary>
    /// Создание копии записи.
    /// </summary>
    /// <returns>Копия записи.</returns>
    public IJobDetail Clone() => new StoredJobDetail(
        Key,
        Description,
        JobType,
        QuartzInternals.CloneMap(JobDataMap),
        Durable,
        PersistJobDataAfterExecution,
        ConcurrentExecutionDisallowed,
        RequestsRecovery);
}
