/*
 * Checks how triggers are scheduled, unscheduled, updated, read and reset on an unstarted
 * scheduler. Most triggers are set an hour ahead, so none fires unless a test fires it by hand.
 * Triggers named without a group go into the default group, which is why bare TriggerKey values
 * built later find them. Each test builds on the state left by its earlier steps, so the order of
 * calls inside a test matters.
 */
using Quartz;
using Quartz.Extensibility;
using Quartz.Impl.Calendar;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class TriggerTests(ValkeyServer server)
{
    /// <summary>
    /// Later is computed once for the class, so every trigger built from it shares the same
    /// instant. That is what lets it compare equal to returned fire times.
    /// </summary>
    private static readonly DateTimeOffset Later = DateTimeOffset.UtcNow.AddHours(1);

    private static ITrigger At(IJobDetail job, string name, DateTimeOffset at) =>
        TriggerBuilder.Create().WithIdentity(name).ForJob(job).StartAt(at).Build();

    // ScheduleJob, ScheduleJobs with and without replace, ScheduleTrigger with each conflict
    // mode, and the store's AddTrigger.
    [Fact]
    public async Task Triggers_are_scheduled_with_each_conflict_mode()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        var job = Jobs.Signal("unused").Build();
        await scheduler.ScheduleJob(job, At(job, "t", Later));
        var other = Jobs.Signal("unused").Build();
        // The batch adds a new job with trigger u and reuses trigger t with a later start. Without
        // replace, the clash on t must reject the whole batch.
        var batch = new Dictionary<IJobDetail, IReadOnlyCollection<ITrigger>>
        {
            [other] = [At(other, "u", Later)], [job] = [At(job, "t", Later.AddHours(5))]
        };
        await Assert.ThrowsAsync<ObjectAlreadyExistsException>(() => scheduler.ScheduleJobs(batch, new ScheduleJobOptions()).AsTask());
        // The new job is absent after the failure, so no part of the batch was stored.
        Assert.False(await scheduler.Exists(other.Key));
        await scheduler.ScheduleJobs(batch, new ScheduleJobOptions { Replace = true });
        // With Replace set, t now fires five hours after Later.
        Assert.Equal(Later.AddHours(5), (await scheduler.GetTrigger(new TriggerKey("t")))!.NextFireTimeUtc);

        await Assert.ThrowsAsync<ObjectAlreadyExistsException>(() => scheduler.ScheduleTrigger(At(job, "t", Later), TriggerConflict.Throw).AsTask());
        Assert.Equal(ScheduleOutcome.Kept, (await scheduler.ScheduleTrigger(At(job, "t", Later), TriggerConflict.Keep)).Outcome);
        // The stored t fires at Later plus five hours. A candidate at Later plus six hours is
        // later than that, so KeepEarlier keeps the stored one.
        Assert.Equal(ScheduleOutcome.Kept, (await scheduler.ScheduleTrigger(At(job, "t", Later.AddHours(6)), TriggerConflict.KeepEarlier)).Outcome);
        // A candidate at Later is earlier than the stored Later plus five hours, so KeepEarlier
        // replaces the trigger and reports Later as the next fire time.
        Assert.Equal(new ScheduleTriggerResult(Later, ScheduleOutcome.Replaced),
            await scheduler.ScheduleTrigger(At(job, "t", Later), TriggerConflict.KeepEarlier));
        // Replace swaps in the new trigger even though its start equals the stored one.
        Assert.Equal(ScheduleOutcome.Replaced, (await scheduler.ScheduleTrigger(At(job, "t", Later), TriggerConflict.Replace)).Outcome);
        // Throw fails only on a clash; v is a new name, so it is Created.
        Assert.Equal(ScheduleOutcome.Created, (await scheduler.ScheduleTrigger(At(job, "v", Later), TriggerConflict.Throw)).Outcome);

        // Called without options, the store's own AddTrigger rejects a second trigger named w.
        await node.Store.AddTrigger((IOperableTrigger)At(job, "w", Later));
        await Assert.ThrowsAsync<ObjectAlreadyExistsException>(() => node.Store.AddTrigger((IOperableTrigger)At(job, "w", Later)).AsTask());
    }

    // Unscheduling by keys and by matcher (the non-durable job goes with its last trigger),
    // and rescheduling.
    [Fact]
    public async Task Unscheduling_the_last_trigger_removes_a_non_durable_job()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        var job = Jobs.Signal("unused").Build();
        // The job is non-durable and has two triggers: t1 in the default group and t2 in group g.
        await scheduler.ScheduleJob(job, [At(job, "t1", Later), TriggerBuilder.Create().WithIdentity("t2", "g").ForJob(job).StartAt(Later).Build()],
            new ScheduleJobOptions());

        // Rescheduling swaps t1 for t3 and returns t3's first fire time, one hour after Later.
        Assert.Equal(Later.AddHours(1), await scheduler.RescheduleJob(new TriggerKey("t1"), At(job, "t3", Later.AddHours(1))));
        Assert.False(await scheduler.Exists(new TriggerKey("t1")));
        // Only the existing t3 is reported. t2 remains, so the job survives.
        Assert.Equal([new TriggerKey("t3")], await scheduler.UnscheduleJobs([new TriggerKey("t3"), new TriggerKey("unknown")]));
        Assert.True(await scheduler.Exists(job.Key));
        Assert.Equal([new TriggerKey("t2", "g")], await scheduler.UnscheduleJobs(GroupMatcher<TriggerKey>.GroupEquals("g")));
        // Removing t2, the job's last trigger, takes the non-durable job with it.
        Assert.False(await scheduler.Exists(job.Key));
    }

    // Every field of UpdateTriggerDetails is stored.
    [Fact]
    public async Task UpdateTriggerDetails_stores_every_field()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        // The calendar cal is added first so the update below can name it.
        await scheduler.AddCalendar("cal", new HolidayCalendar(), new AddCalendarOptions());
        var job = Jobs.Signal("unused").Build();
        var trigger = At(job, "t", Later);
        await scheduler.ScheduleJob(job, trigger);

        Assert.True(await scheduler.UpdateTriggerDetails(trigger.Key, new TriggerDetailsUpdate()
            .WithDescription("d").WithPriority(9).WithJobDataMap(new JobDataMap { ["k"] = "v" }).WithCalendarName("cal")
            .WithMisfireInstruction(SimpleTriggerMisfireInstruction.FireNow).WithPreferredNode(PreferredNode.For("n"))
            .WithExecutionGroup("e").WithRetryPolicy(RetryPolicy.Fixed(3, TimeSpan.FromSeconds(1)))
            .WithOverlapPolicy(OverlapPolicy.Skip)));

        var stored = (await scheduler.GetTrigger(trigger.Key))!;
        // The misfire instruction reads back as its integer code, so the expected value casts the
        // enum.
        Assert.Equal(("d", 9, "v", "cal", (int)SimpleTriggerMisfireInstruction.FireNow, "n", "e", RetryPolicy.Fixed(3, TimeSpan.FromSeconds(1)), OverlapPolicy.Skip),
            (stored.Description, stored.Priority, stored.JobDataMap.GetString("k"), stored.CalendarName, stored.MisfireInstructionCode,
                stored.PreferredNode.Node, stored.ExecutionGroup, stored.RetryPolicy, stored.OverlapPolicy));
        // An unknown key makes the update return false rather than throw.
        Assert.False(await scheduler.UpdateTriggerDetails(new TriggerKey("unknown"), new TriggerDetailsUpdate().WithPriority(1)));
    }

    // An update whose misfire instruction is of another trigger family fails whole.
    [Fact]
    public async Task UpdateTriggerDetails_refuses_a_misfire_instruction_of_another_family()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = Jobs.Signal("unused").Build();
        var trigger = TriggerBuilder.Create().ForJob(job).StartAt(Later).WithDescription("before").Build();
        await node.Scheduler.ScheduleJob(job, trigger);

        // A simple trigger given a cron misfire instruction makes the update throw. The
        // description set in the same update is not stored, so nothing of the update is applied.
        await Assert.ThrowsAnyAsync<SchedulerException>(() => node.Scheduler.UpdateTriggerDetails(trigger.Key,
            new TriggerDetailsUpdate().WithDescription("x").WithMisfireInstruction(CronTriggerMisfireInstruction.DoNothing)).AsTask());
        Assert.Equal("before", (await node.Scheduler.GetTrigger(trigger.Key))!.Description);
    }

    // Triggers read one, many and by job, checked, their state read, and reset from Error.
    [Fact]
    public async Task Triggers_are_read_and_reset_from_error()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        var job = Jobs.Signal("unused").Build();
        // t1 is due now and t2 an hour out, so FireNext below picks t1.
        await scheduler.ScheduleJob(job, [At(job, "t1", DateTimeOffset.UtcNow), At(job, "t2", Later)], new ScheduleJobOptions());
        // Here the triggers come back in the order the keys were given. The by-job list is sorted
        // before comparing, so its order is not relied on.
        Assert.Equal(["t1", "t2"], (await scheduler.GetTriggers([new TriggerKey("t1"), new TriggerKey("t2")])).Select(t => t.Key.Name));
        Assert.Equal(["t1", "t2"], (await node.Store.GetTriggersForJob(job.Key)).Select(t => t.Key.Name).Order());
        Assert.True(await scheduler.Exists(new TriggerKey("t2")));
        // A key with no trigger behind it reports None.
        Assert.Equal(TriggerState.None, await scheduler.GetTriggerState(new TriggerKey("unknown")));

        // Completing the fire with SetTriggerError leaves t1 in Error until it is reset to Normal.
        await node.Complete((await node.FireNext())!, SchedulerInstruction.SetTriggerError);
        Assert.Equal(TriggerState.Error, await scheduler.GetTriggerState(new TriggerKey("t1")));
        Assert.True(await scheduler.ResetTriggerFromErrorState(new TriggerKey("t1")));
        Assert.Equal(TriggerState.Normal, await scheduler.GetTriggerState(new TriggerKey("t1")));
    }
}
