using System.Reflection;
using Quartz;
using Quartz.Extensibility;
using Quartz.Impl.Triggers;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

internal static class QuartzInternals
{
    /// <summary>
    /// Copies the entries into a new map, so adding or removing keys later on either map leaves the
    /// other unchanged; values themselves are shared.
    /// </summary>
    public static JobDataMap CloneMap(JobDataMap map) => new(map);

    private static readonly Func<TriggerBase, bool> retryAttemptCleared = typeof(TriggerBase)
        .GetProperty("RetryAttemptCleared", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!
        .GetMethod!.CreateDelegate<Func<TriggerBase, bool>>();

    /// <summary>
    /// Whether the completion of this firing put a non-zero retry attempt back to zero (Quartz's
    /// internal <c>TriggerBase.RetryAttemptCleared</c>).
    /// </summary>
    public static bool RetryAttemptCleared(IOperableTrigger trigger) =>
        trigger is TriggerBase triggerBase && retryAttemptCleared(triggerBase);
}
