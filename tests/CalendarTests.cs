/*
 * Exercises calendar storage through the scheduler API against the shared Valkey server fixture,
 * each test on a new key prefix with the scheduler not started. Nothing fires, so every check goes
 * through the scheduler's queries: add, duplicate refusal, replacement with trigger recomputation,
 * guarded deletion, and Clear.
 */
using Quartz;
using Quartz.Impl.Calendar;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class CalendarTests(ValkeyServer server)
{
    // Calendars added, read, replaced with their triggers updated so they skip the excluded
    // day, and deleted once no trigger uses them.
    [Fact]
    public async Task Calendars_are_stored_and_their_triggers_skip_excluded_days()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        // Two days ahead at UTC midnight, so the first firing at noon is in the future: if today
        // is the 10th, the trigger first fires on the 12th at 12:00, and excluding the 12th moves
        // it to the 13th at 12:00.
        var day = DateTime.UtcNow.Date.AddDays(2);
        var holidays = new HolidayCalendar { TimeZone = TimeZoneInfo.Utc, Description = "holidays" };
        await scheduler.AddCalendar("cal", new HolidayCalendar { TimeZone = TimeZoneInfo.Utc }, new AddCalendarOptions());
        // Default options refuse an existing name, so replacing needs the options passed at the
        // later add.
        await Assert.ThrowsAsync<ObjectAlreadyExistsException>(() => scheduler.AddCalendar("cal", holidays, new AddCalendarOptions()).AsTask());
        var job = Jobs.Signal("unused").Build();
        var trigger = TriggerBuilder.Create().ForJob(job).WithCalendarName("cal").StartAt(new DateTimeOffset(day.AddHours(12)))
            .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromDays(1)).RepeatForever()).Build();
        await scheduler.ScheduleJob(job, trigger);

        // Changes only the local object; the stored calendar has no excluded day until it is added
        // again.
        holidays.AddExcludedDay(DateOnly.FromDateTime(day));
        await scheduler.AddCalendar("cal", holidays, AddCalendarOptions.ReplacingAndUpdatingTriggers);
        Assert.Equal("holidays", (await scheduler.GetCalendar("cal"))!.Description);
        Assert.Equal(new DateTimeOffset(day.AddDays(1).AddHours(12)), (await scheduler.GetTrigger(trigger.Key))!.NextFireTimeUtc);

        // Refused while a trigger still names the calendar.
        await Assert.ThrowsAnyAsync<SchedulerException>(() => scheduler.DeleteCalendar("cal").AsTask());
        await scheduler.UnscheduleJob(trigger.Key);
        Assert.True(await scheduler.DeleteCalendar("cal"));
        Assert.False(await scheduler.Exists("cal"));
    }

    // Clear removes every job, trigger and calendar, a calendar in use included.
    [Fact]
    public async Task Clear_removes_jobs_triggers_and_a_calendar_in_use()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        await scheduler.AddCalendar("cal", new WeeklyCalendar(), new AddCalendarOptions());
        var job = Jobs.Signal("unused").Build();
        var trigger = TriggerBuilder.Create().ForJob(job).WithCalendarName("cal").StartAt(DateTimeOffset.UtcNow.AddHours(1)).Build();
        await scheduler.ScheduleJob(job, trigger);

        // Unlike DeleteCalendar, Clear also removes a calendar that a trigger still names.
        await scheduler.Clear();

        Assert.False(await scheduler.Exists(job.Key));
        Assert.False(await scheduler.Exists(trigger.Key));
        Assert.False(await scheduler.Exists("cal"));
    }
}
