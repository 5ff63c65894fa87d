/*
 * Checks that what the store writes reads back unchanged: names containing separator and escape
 * characters, job details with their data maps, and each trigger schedule kind. It also follows
 * the states of a non-concurrent job's triggers through firing, blocking, pausing and completion.
 * Every test runs on an unstarted scheduler, so only the explicit calls change state. The state
 * test fires and completes triggers by hand through the node's store.
 */
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class StoredFormTests(ValkeyServer server)
{
    // Rule: group and name values with the key separators and escapes round-trip, and two key
    // prefixes on one server keep separate data.
    [Fact]
    public async Task Keys_with_separators_round_trip_and_prefixes_keep_data_apart()
    {
        var prefix = Node.NewPrefix();
        await using var node = await Node.Start(server, prefix, start: false);
        // The neighbour's prefix is this prefix plus ":2", the case where one prefix begins with
        // the other. Its checks must still find none of this node's data.
        await using var neighbour = await Node.Start(server, prefix + ":2", start: false);
        // Names and groups mix colons, braces and percent sequences such as %25 and %3A. The key
        // encoding therefore has to escape and unescape them exactly for the same keys to come
        // back.
        var job = JobBuilder.Create<SignalJob>().WithIdentity("j:{1}%", "g:{x}%25").UsingJobData("signal", "unused").Build();
        var trigger = TriggerBuilder.Create().WithIdentity("t:}{%3A", "g:{x}%25").ForJob(job).StartAt(DateTimeOffset.UtcNow.AddHours(1)).Build();
        await node.Scheduler.ScheduleJob(job, trigger);

        Assert.Equal(job.Key, (await node.Scheduler.GetJobDetail(job.Key))!.Key);
        // A group query whose group itself holds braces and a percent sequence must still match
        // the stored trigger.
        Assert.Equal(trigger.Key, Assert.Single((await node.Scheduler.QueryTriggers(new TriggerQuery { Group = GroupMatcher<TriggerKey>.GroupEquals("g:{x}%25") })).Items).Key);
        Assert.Equal(job.Key, Assert.Single(await node.Store.GetTriggersForJob(job.Key)).JobKey);
        Assert.False(await neighbour.Scheduler.Exists(job.Key));
        Assert.Empty((await neighbour.Scheduler.QueryJobs(new JobQuery())).Items);
        Assert.True(await node.Scheduler.DeleteJob(job.Key));
    }

    // Rule: a job's description, flags and data map read back equal.
    [Fact]
    public async Task Job_reads_back_equal()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = JobBuilder.Create<CountingJob>().WithIdentity("j", "g").WithDescription("described").StoreDurably().RequestRecovery()
            .UsingJobData("text", "value").UsingJobData("number", 42).UsingJobData("flag", true).Build();
        await node.Scheduler.AddJob(job, new AddJobOptions());

        var stored = (await node.Scheduler.GetJobDetail(job.Key))!;
        Assert.Equal((job.Description, job.JobType.FullName, true, true, true, true),
            (stored.Description, stored.JobType.FullName, stored.Durable, stored.RequestsRecovery, stored.ConcurrentExecutionDisallowed, stored.PersistJobDataAfterExecution));
        // Entries are sorted by key before comparing, so storage need not keep insertion order.
        // The string, int and bool values must each keep their type for the entries to compare
        // equal.
        Assert.Equal(job.JobDataMap.OrderBy(e => e.Key), stored.JobDataMap.OrderBy(e => e.Key));
    }

    // Rule: each trigger kind reads back with its schedule, identity and settings.
    [Fact]
    public async Task Each_trigger_kind_reads_back_equal()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = Jobs.Signal("unused").Build();
        // Start is 03:00 UTC tomorrow, so every schedule's first fires lie in the future whatever
        // time the test runs.
        var start = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1).AddHours(3));
        // Each trigger carries its own name as both description and data value, so a read-back can
        // be matched to its kind.
        TriggerBuilder<IJob> Base(string name) => TriggerBuilder.Create().WithIdentity(name).ForJob(job).StartAt(start)
            .WithDescription(name).WithPriority(7).UsingJobData("k", name);
        ITrigger[] triggers =
        [
            Base("simple").WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromMinutes(5)).WithRepeatCount(3)).Build(),
            Base("cron").WithCronSchedule("0 15 10 ? * MON-FRI", c => c.InTimeZone(TimeZoneInfo.Utc)).Build(),
            Base("calendar").WithCalendarIntervalSchedule(c => c.WithInterval(2, IntervalUnit.Week)).Build(),
            Base("daily").WithDailyTimeIntervalSchedule(d => d.WithInterval(90, IntervalUnit.Minute).OnMondayThroughFriday()
                .StartingDailyAt(new TimeOnly(8, 0)).EndingDailyAt(new TimeOnly(18, 0)).InTimeZone(TimeZoneInfo.Utc)).Build(),
        ];
        // All four triggers are stored for the one job in a single call.
        await node.Scheduler.ScheduleJob(job, triggers, new ScheduleJobOptions());

        foreach (var trigger in triggers)
        {
            var stored = (await node.Scheduler.GetTrigger(trigger.Key))!;
            Assert.Equal((trigger.GetType(), trigger.Description, trigger.Priority, trigger.Key.Name),
                (stored.GetType(), stored.Description, stored.Priority, stored.JobDataMap.GetString("k")));
            // Comparing the next three fire times, each computed after the one before, checks the
            // stored schedule's behaviour and not just its fields. If a schedule has no further
            // fire, after stays where it is.
            var after = start;
            for (var i = 0; i < 3; i++)
            {
                var next = trigger.GetFireTimeAfter(after);
                Assert.Equal(next, stored.GetFireTimeAfter(after));
                after = next ?? after;
            }
        }
    }

    // Rule: trigger states of a non-concurrent job's triggers across fire, block, pause, resume and
    // completion.
    [Fact]
    public async Task Trigger_states_follow_firing_blocking_and_pausing()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        // DisallowConcurrentExecution makes firing one of the job's triggers block its other
        // trigger.
        var job = Jobs.Signal("unused").DisallowConcurrentExecution().Build();
        ITrigger Hourly(string name) => TriggerBuilder.Create().WithIdentity(name).ForJob(job).StartNow()
            .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromHours(1)).RepeatForever()).Build();
        await scheduler.ScheduleJob(job, [Hourly("a"), Hourly("b")], new ScheduleJobOptions());
        var (a, b) = (new TriggerKey("a"), new TriggerKey("b"));

        // FireNext fires one of the two due triggers. The states below show it was a, leaving b
        // Blocked behind the running job.
        var fired = (await node.FireNext())!;
        Assert.Equal((TriggerState.Executing, TriggerState.Blocked), await node.States(a, b));
        await scheduler.PauseTrigger(b);
        // Paused shows over Blocked, and resuming b returns it to Blocked while a is still
        // executing.
        Assert.Equal((TriggerState.Executing, TriggerState.Paused), await node.States(a, b));
        await scheduler.ResumeTrigger(b);
        Assert.Equal((TriggerState.Executing, TriggerState.Blocked), await node.States(a, b));
        await scheduler.PauseTrigger(b);
        // Completing the fire lifts the block. b was paused again just before, so it stays Paused
        // until resumed rather than becoming Normal.
        await node.Complete(fired, SchedulerInstruction.NoInstruction);
        Assert.Equal((TriggerState.Normal, TriggerState.Paused), await node.States(a, b));
        await scheduler.ResumeTrigger(b);
        Assert.Equal((TriggerState.Normal, TriggerState.Normal), await node.States(a, b));
    }
}
