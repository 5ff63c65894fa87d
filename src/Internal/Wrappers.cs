/*
 * Mutable holders around a job detail and an operable trigger. The store can swap the wrapped
 * object in place, while the keys are always read from the current object. The trigger holder also
 * carries store-side data: stored state, pause, acquisition, misfire origin and fire instance id.
 */
using Quartz;
using Quartz.Extensibility;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

internal sealed class JobWrapper(IJobDetail jobDetail)
{
    public IJobDetail JobDetail { get; set; } = jobDetail;

    public JobKey Key => JobDetail.Key;
}

internal sealed class TriggerWrapper(IOperableTrigger trigger)
{
    public IOperableTrigger Trigger { get; set; } = trigger;

    public TriggerKey TriggerKey => Trigger.Key;

    public JobKey JobKey => Trigger.JobKey;

    public StoredTriggerState State { get; set; }

    public PauseInfo? Pause { get; set; }

    public DateTimeOffset AcquiredAtUtc { get; set; }

    public string? AcquiredBy { get; set; }

    public DateTimeOffset? MisfiredFromFireTimeUtc { get; set; }

    public string? FireInstanceId { get; set; }
}
