/*
 * Buffers notifications for the scheduler's listeners as typed entries in one list, then delivers
 * them in recorded order when Raise is given a signaler. Each Record method appends one entry that
 * pairs a kind with a trigger, a key or no payload. Raise switches on the kind and casts the
 * payload back to the type that kind's Record method stored. Raise does not clear the list, so a
 * second call delivers every entry again.
 */
using Quartz;
using Quartz.Extensibility;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>Log of system signals that need to be raised to the scheduler.
/// Signals are recorded first and raised later through <see cref="Raise" />.</summary>
internal sealed class PendingSignals
{
    /// <summary>
    /// Insertion order and duplicates are both kept, so Raise sends one notification per Record
    /// call, in the order the calls were made.
    /// </summary>
    private readonly List<Signal> _signals = [];

    public bool IsEmpty => _signals.Count == 0;

    public void RecordMisfire(ITrigger trigger) => _signals.Add(new(Kind.Misfired, trigger));

    public void RecordFinalized(ITrigger trigger) => _signals.Add(new(Kind.Finalized, trigger));

    public void RecordSkipped(ITrigger trigger) => _signals.Add(new(Kind.Skipped, trigger));

    public void RecordJobDeleted(JobKey jobKey) => _signals.Add(new(Kind.JobDeleted, jobKey));

    public void RecordTriggerInError(TriggerKey triggerKey) =>
        _signals.Add(new(Kind.TriggerInError, triggerKey));

    public void RecordTriggersInError(JobKey jobKey) => _signals.Add(new(Kind.TriggersInError, jobKey));

    /// <summary>
    /// This entry carries no payload, and Raise passes null to SignalSchedulingChange for it.
    /// </summary>
    public void RecordSchedulingChange() => _signals.Add(new(Kind.SchedulingChange, null));

    public async ValueTask Raise(ISchedulerSignaler signaler, CancellationToken cancellationToken)
    {
        // Each notification is awaited before the next one starts. If the signaler throws, the
        // loop stops and the remaining entries are not raised.
        foreach (var (kind, payload) in _signals)
        {
            switch (kind)
            {
                case Kind.Misfired:
                    await signaler.NotifyTriggerListenersMisfired((ITrigger)payload!, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case Kind.Finalized:
                    await signaler.NotifySchedulerListenersFinalized((ITrigger)payload!, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case Kind.Skipped:
                    await signaler.NotifyTriggerListenersSkipped((ITrigger)payload!, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case Kind.JobDeleted:
                    await signaler.NotifySchedulerListenersJobDeleted((JobKey)payload!, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case Kind.TriggerInError:
                    await signaler.NotifySchedulerListenersTriggerInError((TriggerKey)payload!, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case Kind.TriggersInError:
                    await signaler.NotifySchedulerListenersTriggersInError((JobKey)payload!, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case Kind.SchedulingChange:
                    await signaler.SignalSchedulingChange(null, cancellationToken).ConfigureAwait(false);
                    break;
            }
        }
    }

    private enum Kind
    {
        Misfired,
        Finalized,
        Skipped,
        JobDeleted,
        TriggerInError,
        TriggersInError,
        SchedulingChange,
    }

    /// <summary>
    /// Payload is typed as object so that one list can hold triggers, job keys, trigger keys or
    /// null. Kind alone decides which cast Raise applies to it.
    /// </summary>
    private readonly record struct Signal(Kind Kind, object? Payload);
}
