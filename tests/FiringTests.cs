/*
 * Exercises the firing path: acquisition rules, misfires, non-concurrent jobs, overlap policies,
 * completion instructions, retries, continuations, progress and firings that throw. Most tests
 * leave the scheduler stopped and drive the store step by step (acquire, fire, complete or
 * release), so trigger states can be asserted between calls. The others start the scheduler and
 * wait for names that jobs or the misfire listener write to named signals. Each node gets a new
 * key prefix, so tests on the shared server do not see each other's triggers.
 */
using Quartz;
using Quartz.Extensibility;
using Quartz.Impl.Calendar;
using Quartz.Impl.Triggers;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class FiringTests(ValkeyServer server)
{
    /// <summary>
    /// Read again on each use, so every call gets the current time.
    /// </summary>
    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>
    /// Fires now and then hourly forever, so after one firing the trigger is not due again within a
    /// test; configure adds settings before Build, and null leaves the builder as it is.
    /// </summary>
    private static ITrigger Repeating(IJobDetail job, string name, Func<TriggerBuilder<IJob>, TriggerBuilder<IJob>>? configure = null) =>
        (configure ?? (b => b))(TriggerBuilder.Create().WithIdentity(name).ForJob(job).StartNow()
            .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromHours(1)).RepeatForever())).Build();

    /// <summary>
    /// Returns acquired trigger names in the store's order, so callers can assert that order; the
    /// cut-off is seconds from now, and a zero window is the default.
    /// </summary>
    private static async Task<List<string>> Acquire(Node node, double seconds, int maxCount, double windowSeconds = 0,
        ExecutionLimits? limits = null, IReadOnlyCollection<string>? excluded = null) =>
        (await node.Store.AcquireNextTriggers(new TriggerAcquisitionRequest
        {
            NoLaterThan = Now.AddSeconds(seconds), MaxCount = maxCount, TimeWindow = TimeSpan.FromSeconds(windowSeconds),
            ExecutionLimits = limits, ExcludedJobTypeNames = excluded
        })).Select(t => t.Key.Name).ToList();

    // The scheduler fires a one-shot trigger, and on completion the finished trigger and
    // its non-durable job are removed.
    [Fact]
    public async Task Finished_trigger_and_its_non_durable_job_are_removed_after_firing()
    {
        await using var node = await Node.Start(server, Node.NewPrefix());
        var job = Jobs.Signal("one-shot").Build();
        await node.Scheduler.ScheduleJob(job, TriggerBuilder.Create().WithIdentity("once").ForJob(job).StartNow().Build());
        Assert.Equal("once", await Signals.Next("one-shot"));
        // The signal is written while the job runs, before completion removes the trigger and job,
        // so this polls up to 100 times at 100 ms, about ten seconds.
        for (var i = 0; i < 100 && await node.Scheduler.Exists(job.Key); i++) await Task.Delay(100);
        Assert.False(await node.Scheduler.Exists(job.Key));
        Assert.False(await node.Scheduler.Exists(new TriggerKey("once")));
    }

    // Rule: acquisition by time then priority, within the batch size, the cut-off and the time
    // window; triggers of an excluded job type, of a non-concurrent job already taken in the pass,
    // or beyond an execution limit are deferred, not lost.
    [Fact]
    public async Task Acquisition_orders_by_time_and_priority_within_its_bounds()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = Jobs.Signal("unused").Build();
        // All four start times derive from one instant, so high and low tie on time exactly.
        var at = Now;
        await node.Scheduler.ScheduleJob(job, [
            TriggerBuilder.Create().WithIdentity("low").ForJob(job).StartAt(at).WithPriority(1).Build(),
            TriggerBuilder.Create().WithIdentity("high").ForJob(job).StartAt(at).WithPriority(9).Build(),
            TriggerBuilder.Create().WithIdentity("soon").ForJob(job).StartAt(at.AddSeconds(2)).Build(),
            TriggerBuilder.Create().WithIdentity("later").ForJob(job).StartAt(at.AddSeconds(6)).Build(),
        ], new ScheduleJobOptions());

        // Cut-off 10 s, at most 2: high and low are both due at the start, priority 9 sorts ahead
        // of 1, and the batch size leaves soon for the next call.
        Assert.Equal(["high", "low"], await Acquire(node, 10, 2));
        // Acquired triggers are not offered again; with a zero window the batch takes only
        // triggers due at its first one's time, so soon (+2 s) is taken and later (+6 s) is not,
        // though both are under the cut-off.
        Assert.Equal(["soon"], await Acquire(node, 10, 5));
        // Only later remains, and +6 s is past the 3 s cut-off.
        Assert.Empty(await Acquire(node, 3, 5));
        // A 10 s window reaches later.
        Assert.Equal(["later"], await Acquire(node, 10, 5, windowSeconds: 10));

        var serial = Jobs.Signal("unused").DisallowConcurrentExecution().Build();
        var other = JobBuilder.Create<OtherJob>().Build();
        await node.Scheduler.ScheduleJob(serial, [Repeating(serial, "s1"), Repeating(serial, "s2")], new ScheduleJobOptions());
        await node.Scheduler.ScheduleJob(other, Repeating(other, "o"));
        // s1 is taken, s2 is deferred because its non-concurrent job was already taken in this
        // pass, and o is excluded by its job's full type name.
        Assert.Equal(["s1"], await Acquire(node, 5, 5, excluded: [other.JobType.FullName]));
        // A new pass takes both deferred triggers; Order makes the assertion independent of their
        // order.
        Assert.Equal(["o", "s2"], (await Acquire(node, 5, 5)).Order());
    }

    // An execution limit in the request counts the group's firings already in flight.
    [Fact]
    public async Task Execution_limit_counts_work_in_flight()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = Jobs.Signal("unused").Build();
        await node.Scheduler.ScheduleJob(job, [
            Repeating(job, "e1", b => b.WithExecutionGroup("e")), Repeating(job, "e2", b => b.WithExecutionGroup("e"))
        ], new ScheduleJobOptions());
        // At most one firing of group e at a time across the cluster.
        var limits = ExecutionLimitsBuilder.Create().ForGroup("e", 1, ExecutionLimitScope.Cluster).Build();

        // Only one of e1 and e2 fits the limit of 1.
        var first = await node.Store.AcquireNextTriggers(new TriggerAcquisitionRequest { NoLaterThan = Now.AddSeconds(5), MaxCount = 5, ExecutionLimits = limits });
        var fired = (await node.Store.TriggersFired(first))[0].TriggerFiredBundle!;
        // The firing still in flight fills the limit, so the other trigger is held back.
        Assert.Empty(await Acquire(node, 5, 5, limits: limits));
        await node.Complete(fired, SchedulerInstruction.NoInstruction);
        // Completion frees the slot; only one trigger is acquired, since the completed trigger's
        // next occurrence is an hour away.
        Assert.Single(await Acquire(node, 5, 5, limits: limits));
    }

    // A misfired trigger is handled by its misfire instruction, and listeners are told.
    [Fact]
    public async Task Misfired_trigger_follows_its_instruction_and_listeners_are_told()
    {
        // A 1 s threshold with the scheduler stopped lets both triggers become misfired before it
        // starts.
        await using var node = await Node.Start(server, Node.NewPrefix(), options => options.MisfireThreshold = TimeSpan.FromSeconds(1), start: false);
        node.Scheduler.ListenerManager.AddTriggerListener(new MisfireListener(), []);
        var job = Jobs.Signal("misfire-run").Build();
        // On misfire this skips the missed occurrence and moves to the next scheduled one without
        // firing now.
        var skipped = TriggerBuilder.Create().WithIdentity("skipped").ForJob(job).StartNow()
            .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromHours(1)).RepeatForever().WithMisfireInstruction(SimpleTriggerMisfireInstruction.NextWithRemainingCount)).Build();
        // A one-shot trigger that fires at once when misfired.
        var now = TriggerBuilder.Create().WithIdentity("now").ForJob(job).StartNow()
            .WithSimpleSchedule(s => s.WithMisfireInstruction(SimpleTriggerMisfireInstruction.FireNow)).Build();
        await node.Scheduler.ScheduleJob(job, [skipped, now], new ScheduleJobOptions());
        // Read before the delay, so the check below can show skipped moved by exactly one
        // interval.
        var due = (await node.Scheduler.GetTrigger(skipped.Key))!.NextFireTimeUtc!.Value;

        // Two seconds exceeds the 1 s threshold.
        await Task.Delay(TimeSpan.FromSeconds(2));
        await node.Scheduler.Start();
        // Only now runs; skipped does not fire for its missed occurrence.
        Assert.Equal("now", await Signals.Next("misfire-run"));
        // The listener reports both misfires; Order leaves their order unasserted.
        Assert.Equal(["now", "skipped"], new[] { await Signals.Next("misfired"), await Signals.Next("misfired") }.Order());
        // Example: due at 10:00:00 means the next fire time is 11:00:00.
        Assert.Equal(due.AddHours(1), (await node.Scheduler.GetTrigger(skipped.Key))!.NextFireTimeUtc);
    }

    // [DisallowConcurrentExecution] runs the job's triggers one at a time, and
    // [PersistJobDataAfterExecution] keeps each run's data change.
    [Fact]
    public async Task Non_concurrent_job_runs_one_at_a_time_and_keeps_its_data()
    {
        await using var node = await Node.Start(server, Node.NewPrefix());
        // Durable, so the job and its data outlive both one-shot triggers and can be read after
        // the runs.
        var job = JobBuilder.Create<CountingJob>().UsingJobData("count", 0).StoreDurably().Build();
        await node.Scheduler.ScheduleJob(job, [
            TriggerBuilder.Create().ForJob(job).StartNow().Build(), TriggerBuilder.Create().ForJob(job).StartNow().Build()
        ], new ScheduleJobOptions());
        await Signals.Next("counting");
        await Signals.Next("counting");
        // Each run lasts 300 ms, so two overlapping runs would have recorded 2.
        Assert.Equal(1, CountingJob.MaxRunning);
        // Job data is stored after the run returns, while the signal is written inside the run, so
        // this polls.
        for (var i = 0; i < 100 && (await node.Scheduler.GetJobDetail(job.Key))?.JobDataMap.GetInt("count") != 2; i++) await Task.Delay(100);
        // A count of 2 shows the second run started from the value the first one stored.
        Assert.Equal(2, (await node.Scheduler.GetJobDetail(job.Key))!.JobDataMap.GetInt("count"));
    }

    // Overlap policies while a firing of the trigger is still running.
    [Fact]
    public async Task Overlap_policies_skip_buffer_or_cancel_the_previous_firing()
    {
        // The second FireNext happens while the first firing is not completed, which is the case
        // the overlap policy governs; the caller disposes the returned node.
        async Task<(Node Node, TriggerFiredBundle First, TriggerFiredBundle? Second)> FireTwice(OverlapPolicy policy)
        {
            var node = await Node.Start(server, Node.NewPrefix(), start: false);
            var job = Jobs.Signal("unused").Build();
            await node.Scheduler.ScheduleJob(job, TriggerBuilder.Create().WithIdentity("t").ForJob(job).StartNow().WithOverlapPolicy(policy)
                .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromSeconds(1)).RepeatForever()).Build());
            // Tuple elements are evaluated left to right, so the first firing happens before the
            // second.
            return (node, (await node.FireNext())!, await node.FireNext());
        }

        var (skip, first, declined) = await FireTwice(OverlapPolicy.Skip);
        await using (skip)
        {
            // Skip declines the overlapping occurrence.
            Assert.Null(declined);
            // The declined occurrence is used up: the first firing at T leaves T+1 s as the next
            // time, Skip declines it, and T+2 s is stored.
            Assert.Equal(first.Trigger.NextFireTimeUtc!.Value.AddSeconds(1), (await skip.Scheduler.GetTrigger(new TriggerKey("t")))!.NextFireTimeUtc);
        }
        var (buffer, running, none) = await FireTwice(OverlapPolicy.BufferOne);
        await using (buffer)
        {
            // BufferOne holds the overlapping occurrence back instead of firing it.
            Assert.Null(none);
            await buffer.Complete(running, SchedulerInstruction.NoInstruction);
            // Once the running firing completes, the held occurrence fires.
            Assert.NotNull(await buffer.FireNext());
        }
        var (cancel, previous, next) = await FireTwice(OverlapPolicy.CancelPrevious);
        // CancelPrevious fires at once and names the running firing's instance id as the one it
        // supersedes.
        await using (cancel) Assert.Equal([previous.Trigger.FireInstanceId!], next!.SupersededFireInstanceIds!);
    }

    // Completion instructions delete, complete or put in error the trigger or all of the
    // job's triggers.
    [Fact]
    public async Task Completion_instructions_set_the_trigger_states()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        // Durable, so the job remains after all its triggers complete and trigger c can be
        // scheduled for it.
        var job = Jobs.Signal("unused").StoreDurably().Build();
        await scheduler.ScheduleJob(job, [Repeating(job, "a"), Repeating(job, "b")], new ScheduleJobOptions());
        var (a, b) = (new TriggerKey("a"), new TriggerKey("b"));

        // The assertion expects a, not b, to be fired first.
        await node.Complete((await node.FireNext())!, SchedulerInstruction.SetTriggerComplete);
        Assert.Equal((TriggerState.Complete, TriggerState.Normal), await node.States(a, b));
        // Fires b; the instruction sets both in Error, including a, which was complete.
        await node.Complete((await node.FireNext())!, SchedulerInstruction.SetAllJobTriggersError);
        Assert.Equal((TriggerState.Error, TriggerState.Error), await node.States(a, b));
        await scheduler.ResetTriggersFromErrorState([a, b]);
        // Both triggers have fired once, so their next occurrence is an hour away; a 7200 s
        // horizon reaches it.
        await node.Complete((await node.FireNext(7200))!, SchedulerInstruction.SetAllJobTriggersComplete);
        Assert.Equal((TriggerState.Complete, TriggerState.Complete), await node.States(a, b));

        await scheduler.ScheduleJob(Repeating(job, "c"));
        // c starts now, so it is the trigger fired here.
        await node.Complete((await node.FireNext(7200))!, SchedulerInstruction.DeleteTrigger);
        Assert.False(await scheduler.Exists(new TriggerKey("c")));
    }

    // A failed run is retried under the trigger's retry policy.
    [Fact]
    public async Task Failed_run_is_retried_by_its_policy()
    {
        await using var node = await Node.Start(server, Node.NewPrefix());
        var job = Jobs.Signal("retried").UsingJobData("fail1", true).Build();
        // Allows one retry, one second after a failure; the test passes once two runs have
        // signalled.
        await node.Scheduler.ScheduleJob(job, TriggerBuilder.Create().WithIdentity("once").ForJob(job).StartNow()
            .WithRetryPolicy(RetryPolicy.Fixed(1, TimeSpan.FromSeconds(1))).Build());
        await Signals.Next("retried");
        await Signals.Next("retried");
    }

    // A retry queued by one firing survives the completion of another firing of the same
    // trigger that never retried.
    [Fact]
    public async Task Retry_queued_by_one_firing_survives_another_firing_completing()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = Jobs.Signal("unused").Build();
        var trigger = TriggerBuilder.Create().ForJob(job).StartNow()
            .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromSeconds(1)).WithRepeatCount(2))
            .WithRetryPolicy(RetryPolicy.Fixed(2, TimeSpan.FromSeconds(2)))
            .Build();
        await node.Scheduler.ScheduleJob(job, trigger);
        var first = (await node.FireNext())!;
        // Both firings are in flight before either completes, so the two completions overlap.
        var second = (await node.FireNext())!;

        // Sets by hand what a retrying completion carries: the attempt number and a retry time 2 s
        // ahead.
        second.Trigger.RetryAttempt = 1;
        second.Trigger.NextFireTimeUtc = Now.AddSeconds(2);
        await node.Complete(second, SchedulerInstruction.RetryTrigger);
        // This completion never retried; it must not reset the retry state written by the one
        // before.
        await node.Complete(first, SchedulerInstruction.NoInstruction);

        // Attempt 1 from the second firing survives the first firing's completion.
        Assert.Equal(1, (await node.Store.GetTrigger(trigger.Key))!.RetryAttempt);
    }

    // Continuations start after their parent's matching outcome, the others are discarded,
    // and a deleted parent settles its continuations.
    [Fact]
    public async Task Continuations_follow_their_parent_outcome_or_deletion()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        // Durable, so it can be stored with AddJob before any trigger exists.
        var job = Jobs.Signal("unused").StoreDurably().Build();
        await scheduler.AddJob(job, new AddJobOptions());
        ITrigger After(string name, string parent, ContinuationCondition when) =>
            TriggerBuilder.Create().WithIdentity(name).ForJob(job).StartAfter(new TriggerKey(parent), when).Build();
        await scheduler.ScheduleJob(TriggerBuilder.Create().WithIdentity("parent").ForJob(job).StartNow().Build());
        // An hour away, so the FireNext below fires only parent.
        await scheduler.ScheduleJob(TriggerBuilder.Create().WithIdentity("other").ForJob(job).StartAt(Now.AddHours(1)).Build());
        foreach (var trigger in new[] { After("success", "parent", ContinuationCondition.OnSuccess), After("failure", "parent", ContinuationCondition.OnFailure),
                     After("any", "other", ContinuationCondition.OnAnyOutcome), After("veto", "other", ContinuationCondition.OnVeto) })
            await scheduler.ScheduleJob(trigger);
        // A continuation waits in Awaiting until its parent settles.
        Assert.Equal(TriggerState.Awaiting, await scheduler.GetTriggerState(new TriggerKey("success")));

        var fired = (await node.FireNext())!;
        // Completes through the store with an explicit Succeeded outcome, which decides which
        // continuations start.
        await node.Store.FiringComplete(new TriggeredJobCompleteContext
        {
            Trigger = fired.Trigger, JobDetail = fired.JobDetail, Instruction = SchedulerInstruction.DeleteTrigger, Outcome = ExecutionOutcome.Succeeded
        });
        Assert.Equal(TriggerState.Normal, await scheduler.GetTriggerState(new TriggerKey("success")));
        // The OnFailure continuation cannot apply after success and is removed.
        Assert.False(await scheduler.Exists(new TriggerKey("failure")));

        // Deleting other without firing it settles its continuations: OnAnyOutcome starts, OnVeto
        // goes to Error.
        await scheduler.UnscheduleJob(new TriggerKey("other"));
        Assert.Equal(TriggerState.Normal, await scheduler.GetTriggerState(new TriggerKey("any")));
        Assert.Equal(TriggerState.Error, await scheduler.GetTriggerState(new TriggerKey("veto")));
    }

    // Progress reported by a running job is seen in QueryFireInstances.
    [Fact]
    public async Task Progress_reported_by_a_running_job_is_queried()
    {
        await using var node = await Node.Start(server, Node.NewPrefix());
        var job = JobBuilder.Create<ProgressJob>().Build();
        await node.Scheduler.ScheduleJob(job, TriggerBuilder.Create().ForJob(job).StartNow().Build());
        await Signals.Next("progress");
        FireInstance? instance = null;
        // Polls up to about ten seconds until the store shows the reported progress of 50.
        for (var i = 0; i < 100 && instance?.Progress != 50; i++, await Task.Delay(100))
            instance = (await node.Scheduler.QueryFireInstances(new FireInstanceQuery { Job = job.Key })).Items.SingleOrDefault();
        // Set only after the query, so the job is still running while it is queried; the instance
        // was already captured for the check below.
        ProgressJob.Release.TrySetResult();
        Assert.Equal((50, "half"), (instance!.Progress, instance.ProgressMessage));
    }

    // A firing that throws leaves the trigger as it was, and after MaxConsecutiveFireFailures
    // failures in a row puts it in Error.
    [Fact]
    public async Task Failing_firing_restores_the_trigger_then_sets_error_at_the_limit()
    {
        // The second failure in a row reaches the limit of 2.
        await using var node = await Node.Start(server, Node.NewPrefix(), options => options.MaxConsecutiveFireFailures = 2, start: false);
        // A HolidayCalendar with no excluded days excludes nothing, so it leaves the fire times
        // unchanged.
        await node.Scheduler.AddCalendar("cal", new HolidayCalendar(), new AddCalendarOptions());
        var job = Jobs.Signal("unused").Build();
        var trigger = Repeating(job, "t", b => b.WithCalendarName("cal"));
        await node.Scheduler.ScheduleJob(job, trigger);
        // Read before the failures, to show that a failed firing does not advance the trigger.
        var nextFireTime = (await node.Scheduler.GetTrigger(trigger.Key))!.NextFireTimeUtc;

        for (var failure = 1; failure <= 2; failure++)
        {
            var acquired = Assert.Single(await node.Store.AcquireNextTriggers(Node.Due()));
            // Carries the acquired trigger's key, fire instance and next fire time, but its
            // Triggered throws, so TriggersFired reports an exception for it.
            var throwing = new ThrowingTrigger(acquired);
            Assert.NotNull((await node.Store.TriggersFired([throwing]))[0].Exception);
            // Releases the acquisition so the next loop pass can acquire the trigger again.
            await node.Store.ReleaseAcquiredTrigger(acquired);
            Assert.Equal(nextFireTime, (await node.Scheduler.GetTrigger(trigger.Key))!.NextFireTimeUtc);
            // First failure: state Normal; second: the limit is reached and the state is Error.
            Assert.Equal(failure == 1 ? TriggerState.Normal : TriggerState.Error, await node.Scheduler.GetTriggerState(trigger.Key));
        }
    }
}

/// <summary>The scheduler's copy of an acquired trigger whose firing throws.</summary>
internal sealed class ThrowingTrigger : SimpleTriggerImpl
{
    /// <summary>
    /// Same trigger and job keys and start time, no end, repeating hourly without limit.
    /// </summary>
    public ThrowingTrigger(IOperableTrigger acquired) : base(acquired.Key.Name, acquired.Key.Group, acquired.JobKey.Name, acquired.JobKey.Group,
        acquired.StartTimeUtc, null, RepeatIndefinitely, TimeSpan.FromHours(1), TimeProvider.System)
    {
        // Copies the fields of this acquisition so the firing is matched to it.
        FireInstanceId = acquired.FireInstanceId;
        CalendarName = acquired.CalendarName;
        NextFireTimeUtc = acquired.NextFireTimeUtc;
    }

    /// <summary>
    /// Quartz calls Triggered to advance a trigger when it fires; throwing here makes the firing
    /// fail.
    /// </summary>
    public override void Triggered(ICalendar? calendar) => throw new InvalidOperationException("firing fails");
}

/// <summary>
/// A job type apart from the signal job, so acquisition can exclude it by type name.
/// </summary>
internal sealed class OtherJob : IJob
{
    public ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken) => default;
}

[DisallowConcurrentExecution, PersistJobDataAfterExecution]
internal sealed class CountingJob : IJob
{
    /// <summary>
    /// Runs in progress; MaxRunning keeps the highest count seen and is static, so it spans every
    /// run in the process.
    /// </summary>
    private static int running;
    public static int MaxRunning;

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        var now = Interlocked.Increment(ref running);
        MaxRunning = Math.Max(MaxRunning, now);
        // CancellationToken.None keeps each run at a full 300 ms, the window in which an overlap
        // would show.
        await Task.Delay(300, CancellationToken.None);
        // Changed in place; PersistJobDataAfterExecution has the new value stored after the run.
        context.JobDetail.JobDataMap["count"] = context.JobDetail.JobDataMap.GetInt("count") + 1;
        Interlocked.Decrement(ref running);
        // Written after the decrement, so a run signals only once it no longer counts as running.
        Signals.Of("counting").Writer.TryWrite(context.Trigger.Key.Name);
    }
}

internal sealed class ProgressJob : IJob
{
    /// <summary>
    /// Static, so the test can release the running job; once set it stays set.
    /// </summary>
    public static readonly TaskCompletionSource Release = new();

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        context.ReportProgress(50, "half");
        Signals.Of("progress").Writer.TryWrite(context.Trigger.Key.Name);
        // Holds the job running until released, or throws TimeoutException after 30 s.
        await Release.Task.WaitAsync(TimeSpan.FromSeconds(30), CancellationToken.None);
    }
}

/// <summary>
/// Vetoes nothing and ignores every event except misfires.
/// </summary>
internal sealed class MisfireListener : ITriggerListener
{
    public string Name => "misfires";
    public ValueTask TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken) => default;
    public ValueTask<bool> VetoJobExecution(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken) => ValueTask.FromResult(false);
    public ValueTask TriggerSkipped(ITrigger trigger, IScheduler scheduler, CancellationToken cancellationToken) => default;
    public ValueTask TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction instruction, CancellationToken cancellationToken) => default;
    public ValueTask TriggerRetriesExhausted(ITrigger trigger, IJobExecutionContext context, JobExecutionException? exception, CancellationToken cancellationToken) => default;

    public ValueTask TriggerMisfired(ITrigger trigger, IScheduler scheduler, CancellationToken cancellationToken)
    {
        // Reports each misfired trigger's name on the misfired signal.
        Signals.Of("misfired").Writer.TryWrite(trigger.Key.Name);
        return default;
    }
}
