using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
/// Имена ключей форм хранения одного кластера расписания.
/// </summary>
/// <remarks>
/// Все имена ключей начинаются с общего тега хэширования из префикса и имени
/// кластера расписания, чтобы ключи одного кластера оставались в одном слоте.
/// </remarks>
/// <param name="prefix">Префикс имён ключей.</param>
/// <param name="schedulerName">Имя кластера расписания.</param>
internal sealed class StoreKeys(string prefix, string schedulerName)
{
    /// <summary>
    /// The braces form the hash tag, so all keys of one cluster map to the same slot and multi-key
    /// operations on them stay allowed; escaping keeps a brace in the prefix or name from ending
    /// the tag early. Example: prefix "qz", name "main" gives "{qz:main}".
    /// </summary>
    private readonly string _root = "{" + Escape(prefix) + ":" + Escape(schedulerName) + "}";

    /// <summary>
    /// Ключ блокировки.
    /// </summary>
    public string Lock => _root + ":lock";

    /// <summary>
    /// Запись задания.
    /// </summary>
    /// <param name="key">Ключ задания.</param>
    /// <returns>Имя ключа.</returns>
    public string Job(JobKey key) => _root + ":job:" + Member(key);

    /// <summary>
    /// Запись триггера.
    /// </summary>
    /// <param name="key">Ключ триггера.</param>
    /// <returns>Имя ключа.</returns>
    public string Trigger(TriggerKey key) => _root + ":trigger:" + Member(key);

    /// <summary>
    /// Множество групп заданий.
    /// </summary>
    public string JobGroups => _root + ":job-groups";

    /// <summary>
    /// Множество заданий группы.
    /// </summary>
    /// <param name="group">Группа заданий.</param>
    /// <returns>Имя ключа.</returns>
    public string JobGroup(string group) => _root + ":job-group:" + Escape(group);

    /// <summary>
    /// Множество групп триггеров.
    /// </summary>
    public string TriggerGroups => _root + ":trigger-groups";

    /// <summary>
    /// Множество триггеров группы.
    /// </summary>
    /// <param name="group">Группа триггеров.</param>
    /// <returns>Имя ключа.</returns>
    public string TriggerGroup(string group) => _root + ":trigger-group:" + Escape(group);

    /// <summary>
    /// Множество триггеров задания.
    /// </summary>
    /// <param name="key">Ключ задания.</param>
    /// <returns>Имя ключа.</returns>
    public string TriggersOfJob(JobKey key) => _root + ":job-triggers:" + Member(key);

    /// <summary>
    /// Множество триггеров, привязанных к календарю.
    /// </summary>
    /// <param name="calendarName">Имя календаря.</param>
    /// <returns>Имя ключа.</returns>
    public string TriggersOfCalendar(string calendarName) =>
        _root + ":calendar-triggers:" + Escape(calendarName);

    /// <summary>
    /// Упорядоченное множество ключей триггеров по тактам очередности.
    /// </summary>
    public string TimeIndex => _root + ":time";

    /// <summary>
    /// Множество захваченных триггеров.
    /// </summary>
    public string Acquired => _root + ":acquired";

    /// <summary>
    /// Множество заблокированных заданий.
    /// </summary>
    public string BlockedJobs => _root + ":blocked-jobs";

    /// <summary>
    /// Множество возобновлённых заданий.
    /// </summary>
    public string ResumedJobs => _root + ":resumed-jobs";

    /// <summary>
    /// Множество приостановленных групп триггеров.
    /// </summary>
    public string PausedTriggerGroups => _root + ":paused-trigger-groups";

    /// <summary>
    /// Множество приостановленных групп заданий.
    /// </summary>
    public string PausedJobGroups => _root + ":paused-job-groups";

    /// <summary>
    /// Множество имён календарей.
    /// </summary>
    public string Calendars => _root + ":calendars";

    /// <summary>
    /// Множество триггеров-продолжений триггера.
    /// </summary>
    /// <param name="parent">Ключ триггера-основания.</param>
    /// <returns>Имя ключа.</returns>
    public string Continuations(TriggerKey parent) => _root + ":continuations:" + Member(parent);

    /// <summary>
    /// Журнал экземпляров выполнения триггера.
    /// </summary>
    /// <param name="key">Ключ триггера.</param>
    /// <returns>Имя ключа.</returns>
    public string Executions(TriggerKey key) => _root + ":executions:" + Member(key);

    /// <summary>
    /// Множество выполняющихся срабатываний.
    /// </summary>
    public string ExecutingTriggers => _root + ":executing";

    /// <summary>
    /// Множество сбойных срабатываний.
    /// </summary>
    public string FireFailures => _root + ":fire-failures";

    /// <summary>
    /// Множество узлов кластера расписания.
    /// </summary>
    public string Nodes => _root + ":nodes";

    /// <summary>
    /// Шаблон имён ключей кластера расписания.
    /// </summary>
    public string Pattern => _root + ":*";

    /// <summary>
    /// Часть имени ключа для ключа задания.
    /// </summary>
    /// <param name="key">Ключ задания.</param>
    /// <returns>Часть имени ключа.</returns>
    public static string Member(JobKey key) => Escape(key.Group) + ":" + Escape(key.Name);

    /// <summary>
    /// Часть имени ключа для ключа триггера.
    /// </summary>
    /// <param name="key">Ключ триггера.</param>
    /// <returns>Часть имени ключа.</returns>
    public static string Member(TriggerKey key) => Escape(key.Group) + ":" + Escape(key.Name);

    /// <summary>
    /// Разбор части имени ключа в ключ задания.
    /// </summary>
    /// <param name="member">Часть имени ключа.</param>
    /// <returns>Ключ задания.</returns>
    public static JobKey ParseJobKey(string member)
    {
        (string group, string name) = Split(member);
        // JobKey and TriggerKey take name before group, the reverse of the member order
        // group:name.
        return new JobKey(name, group);
    }

    /// <summary>
    /// Разбор части имени ключа в ключ триггера.
    /// </summary>
    /// <param name="member">Часть имени ключа.</param>
    /// <returns>Ключ триггера.</returns>
    public static TriggerKey ParseTriggerKey(string member)
    {
        (string group, string name) = Split(member);
        return new TriggerKey(name, group);
    }

    /// <summary>
    /// Экранирование компонента имени ключа, чтобы разделитель имени не входил в
    /// значение и тег хэширования не менялся под значением ключа.
    /// </summary>
    /// <param name="value">Значение компонента.</param>
    /// <returns>Экранированное значение.</returns>
    public static string Escape(string value) => value
        .Replace("%", "%25", StringComparison.Ordinal)
        .Replace(":", "%3A", StringComparison.Ordinal)
        .Replace("{", "%7B", StringComparison.Ordinal)
        .Replace("}", "%7D", StringComparison.Ordinal);

    /// <summary>
    /// Восстановление значения компонента имени ключа.
    /// </summary>
    /// <param name="value">Экранированное значение.</param>
    /// <returns>Значение компонента.</returns>
    public static string Unescape(string value) => value
        .Replace("%7D", "}", StringComparison.Ordinal)
        .Replace("%7B", "{", StringComparison.Ordinal)
        .Replace("%3A", ":", StringComparison.Ordinal)
        .Replace("%25", "%", StringComparison.Ordinal);

    private static (string Group, string Name) Split(string member)
    {
        // Escaped components never contain ":", so the first colon is always the group/name
        // boundary. Without a colon the index is -1 and the slice throws.
        int separator = member.IndexOf(':', StringComparison.Ordinal);
        return (Unescape(member[..separator]), Unescape(member[(separator + 1)..]));
    }
}
