using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>Record of a single fired trigger instance.</summary>
/// <param name="Progress">Reported progress, if any</param>
/// <param name="ProgressMessage">Reported progress message, if any</param>
internal sealed record FireInstanceEntry(
    JobKey JobKey,
    DateTimeOffset FireTimeUtc,
    DateTimeOffset? ScheduledFireTimeUtc,
    string ExecutionGroup,
    string SchedulerInstanceId,
    int? Progress = null,
    string? ProgressMessage = null
);
