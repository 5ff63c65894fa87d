/*
 * Builds three jobs, each with one trigger of the same name, plus two calendars, then runs every
 * query kind against that fixed set on a scheduler that is not started. Jobs a and b in g1 are set
 * to fire an hour out and are paused by group. Job c in g2 is due at once, so its trigger is the
 * one the manual fire picks up for the fire-instance queries.
 */
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class QueryTests(ValkeyServer server)
{
    // Each query with its filters and paging.
    [Fact]
    public async Task Queries_filter_and_page()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        var later = DateTimeOffset.UtcNow.AddHours(1);
        foreach (var (name, group) in new[] { ("a", "g1"), ("b", "g1"), ("c", "g2") })
        {
            var job = JobBuilder.Create<SignalJob>().WithIdentity(name, group).UsingJobData("signal", "unused").Build();
            await scheduler.ScheduleJob(job, TriggerBuilder.Create().WithIdentity(name, group).ForJob(job)
                .StartAt(name == "c" ? DateTimeOffset.UtcNow : later).Build());
        }
        await scheduler.AddCalendar("holidays", new Quartz.Impl.Calendar.HolidayCalendar(), new AddCalendarOptions());
        await scheduler.AddCalendar("weekly", new Quartz.Impl.Calendar.WeeklyCalendar(), new AddCalendarOptions());
        // Pausing job group g1 puts triggers a and b in Paused, which the paused-trigger and
        // paused-group queries below depend on.
        await scheduler.PauseJobGroups(GroupMatcher<JobKey>.GroupEquals("g1"));

        // With Skip 1 and Take 1 over the two g1 jobs, the query returns b with nothing after it,
        // while the total still counts both.
        var jobs = await scheduler.QueryJobs(new JobQuery { Group = GroupMatcher<JobKey>.GroupEquals("g1"), Take = 1, Skip = 1, IncludeTotalCount = true });
        Assert.Equal(("b", false, 2), (Assert.Single(jobs.Items).Key.Name, jobs.HasMore, jobs.TotalCount));
        // Three jobs with Take 1 leave more to page, so HasMore is true.
        Assert.True((await scheduler.QueryJobs(new JobQuery { Take = 1 })).HasMore);
        var paused = await scheduler.QueryTriggers(new TriggerQuery { State = TriggerState.Paused });
        Assert.Equal(["a", "b"], paused.Items.Select(t => t.Key.Name).Order());
        Assert.Equal(["c"], (await scheduler.QueryTriggers(new TriggerQuery { Name = NameMatcher<TriggerKey>.NameEquals("c") })).Items.Select(t => t.Key.Name));
        Assert.Equal(["g1"], (await scheduler.QueryJobGroups(new JobGroupQuery { Paused = true })).Items.Select(g => g.Name));
        Assert.Equal(["g2"], (await scheduler.QueryTriggerGroups(new TriggerGroupQuery { Name = NameMatcher.NameEndsWith("2") })).Items.Select(g => g.Name));
        Assert.Equal(["weekly"], (await scheduler.QueryCalendarNames(new CalendarQuery { Name = NameMatcher.NameStartsWith("w") })).Items);

        // FireNext acquires and fires c, the only trigger due within five seconds. That leaves
        // exactly one Executing fire instance for job c, owned by this node rather than by
        // "other".
        var fired = (await node.FireNext())!;
        var instances = await scheduler.QueryFireInstances(new FireInstanceQuery { Job = new JobKey("c", "g2"), State = FireInstanceState.Executing });
        Assert.Equal(fired.Trigger.FireInstanceId, Assert.Single(instances.Items).FireInstanceId);
        Assert.Empty((await scheduler.QueryFireInstances(new FireInstanceQuery { SchedulerInstanceId = "other" })).Items);
    }
}
