using Quartz;
using Quartz.Impl.Calendar;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class CalendarTests(ValkeyServer server)
{
    // Job 11: Clear removes every job, trigger and calendar, a calendar in use included.
    [Fact]
    public async Task Clear_removes_jobs_triggers_and_a_calendar_in_use()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        await scheduler.AddCalendar("cal", new WeeklyCalendar(), new AddCalendarOptions());
        var job = Jobs.Signal("unused").Build();
        var trigger = TriggerBuilder.Create().ForJob(job).WithCalendarName("cal").StartAt(DateTimeOffset.UtcNow.AddHours(1)).Build();
        await scheduler.ScheduleJob(job, trigger);

        await scheduler.Clear();

        Assert.False(await scheduler.Exists(job.Key));
        Assert.False(await scheduler.Exists(trigger.Key));
        Assert.False(await scheduler.Exists("cal"));
    }
}
