using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

internal static class QuartzInternals
{
    /// <summary>
    /// Copies the entries into a new map, so adding or removing keys later on either map leaves the
    /// other unchanged; values themselves are shared.
    /// </summary>
    public static JobDataMap CloneMap(JobDataMap map) => new((IDictionary<string, object>)map);
}
