using System.ComponentModel.DataAnnotations;

namespace Elladex.Persistence.Scheduler.Valkey;

/// <summary>
/// Параметры работы <see cref="ValkeyJobStore" />.
/// Раздел конфигурации по умолчанию: <see cref="SectionName" />.
/// </summary>
public sealed class ValkeyJobStoreOptions : IValidatableObject
{
    /// <summary>
    /// Имя раздела конфигурации по умолчанию.
    /// </summary>
    public const string SectionName = "ValkeyClient:Scheduler";

    /// <summary>
    /// Required rejects a null or empty prefix at option validation; the default "quartz" applies
    /// only when configuration leaves the key unset.
    /// </summary>
    [Required]
    public string KeyPrefix { get; set; } = "quartz";

    /// <summary>
    /// Время жизни распределённой блокировки операций JobStore.
    /// </summary>
    public TimeSpan LockTimeout { get; set; } =  TimeSpan.FromSeconds(30);
    /// <summary>
    /// Ожидание распределённой блокировки операций JobStore.
    /// </summary>
    public TimeSpan LockWaitTimeout { get; set; } =  TimeSpan.FromSeconds(60);

    /// <summary>
    /// Порог, начиная с которого сработавший на момент запроса триггер
    /// считается пропущенным (<c>misfired</c>).
    /// </summary>
    public TimeSpan MisfireThreshold { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Максимально допустимое число подряд неудачных переходов триггера к следующему
    /// времени выполнения. Отрицательное значение не допускается.
    /// </summary>
    public int MaxConsecutiveFireFailures { get; set; } = 5;

    /// <summary>
    /// Интервал публикации состояния узла.
    /// </summary>
    public TimeSpan NodeCheckInInterval { get; set; } = TimeSpan.FromSeconds(7.5);
    /// <summary>
    /// Время простоя, после которого узел считается отказавшим.
    /// Должно быть больше, чем <see cref="NodeCheckInInterval"/>.
    /// </summary>
    public TimeSpan NodeFailureThreshold { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs only through ValidateDataAnnotations, so these checks fire at host start via
    /// ValidateOnStart; every failing rule is reported, not just the first.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (LockTimeout <= TimeSpan.Zero)
        {
            yield return new ValidationResult(
                "Значение `LockTimeout` должно быть больше нуля"
            );
        }
        if (LockWaitTimeout <= TimeSpan.Zero)
        {
            yield return new ValidationResult(
                "Значение `LockWaitTimeout` должно быть больше нуля"
            );
        }
        // A zero threshold is rejected: one millisecond is the smallest accepted value, so 0.5 ms
        // fails while 1 ms passes.
        if (MisfireThreshold < TimeSpan.FromMilliseconds(1))
        {
            yield return new ValidationResult(
                "Значение `MisfireThreshold` должно быть не меньше одной миллисекунды"
            );
        }
        if (MaxConsecutiveFireFailures < 0)
        {
            yield return new ValidationResult(
                "Значение `MaxConsecutiveFireFailures` не может быть отрицательным"
            );
        }
        if (NodeCheckInInterval <= TimeSpan.Zero)
        {
            yield return new ValidationResult(
                "Значение `NodeCheckInInterval` должно быть больше нуля"
            );
        }
        // Strictly greater: with the default 7.5 s check-in, a 7.5 s threshold fails while 30 s
        // leaves four missed check-ins before a node is judged failed.
        if (NodeFailureThreshold <= NodeCheckInInterval)
        {
            yield return new ValidationResult(
                "Значение `NodeFailureThreshold` должно быть больше `NodeCheckInInterval`"
            );
        }
    }
}
