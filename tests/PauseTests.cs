/*
 * Checks pausing and resuming at each scope on a scheduler that is never started, so both triggers
 * stay an hour out and change state only through pause and resume calls. The first test walks
 * through trigger, trigger group, job, job group and all in turn. It resumes each scope before
 * moving to the next, so every step starts from two Normal triggers. The second test checks how a
 * pause record handles text longer than its limits.
 */
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class PauseTests(ValkeyServer server)
{
    /// <summary>
    /// Every record made here names the same requester, so only the reason tells the scopes apart.
    /// </summary>
    private static PauseDetails Details(string reason) => new() { Reason = reason, RequestedBy = "ops" };

    // Triggers, trigger groups, jobs, job groups and all are paused, with and without details,
    // their pause records read, and resumed.
    [Fact]
    public async Task Triggers_groups_jobs_and_all_pause_and_resume_with_their_records()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        var later = DateTimeOffset.UtcNow.AddHours(1);
        var job1 = JobBuilder.Create<SignalJob>().WithIdentity("j1", "jg1").Build();
        var job2 = JobBuilder.Create<SignalJob>().WithIdentity("j2", "jg2").Build();
        var t1 = TriggerBuilder.Create().WithIdentity("t1", "tg1").ForJob(job1).StartAt(later).Build();
        var t2 = TriggerBuilder.Create().WithIdentity("t2", "tg2").ForJob(job2).StartAt(later).Build();
        await scheduler.ScheduleJob(job1, t1);
        await scheduler.ScheduleJob(job2, t2);
        var bothNormal = (TriggerState.Normal, TriggerState.Normal);

        // Pausing t1 alone leaves t2 Normal. The record is read twice so that reason and requester
        // can be compared as one pair.
        Assert.True(await scheduler.PauseTriggerWith(t1.Key, Details("trigger")));
        Assert.Equal((TriggerState.Paused, TriggerState.Normal), await node.States(t1.Key, t2.Key));
        Assert.Equal(("trigger", "ops"), ((await scheduler.GetTriggerPause(t1.Key))!.Reason, (await scheduler.GetTriggerPause(t1.Key))!.RequestedBy));
        Assert.True(await scheduler.ResumeTrigger(t1.Key));
        Assert.Null(await scheduler.GetTriggerPause(t1.Key));

        // The result lists the groups actually paused: tg2 alone, although both tg1 and tg2 exist.
        Assert.Equal(["tg2"], await scheduler.PauseTriggerGroupsWith(GroupMatcher<TriggerKey>.GroupEquals("tg2"), Details("group")));
        Assert.Equal((TriggerState.Normal, TriggerState.Paused), await node.States(t1.Key, t2.Key));
        Assert.Equal("group", (await scheduler.GetTriggerGroupPause("tg2"))!.Reason);
        await scheduler.ResumeTriggerGroups(GroupMatcher<TriggerKey>.GroupEquals("tg2"));
        Assert.Equal(bothNormal, await node.States(t1.Key, t2.Key));

        // Pausing a job pauses the triggers that point at it. job1 owns only t1, so only t1 goes
        // Paused.
        Assert.True(await scheduler.PauseJob(job1.Key));
        Assert.Equal((TriggerState.Paused, TriggerState.Normal), await node.States(t1.Key, t2.Key));
        await scheduler.ResumeJob(job1.Key);
        Assert.Equal(["jg2"], await scheduler.PauseJobGroupsWith(GroupMatcher<JobKey>.GroupEquals("jg2"), Details("jobs")));
        Assert.Equal((TriggerState.Normal, TriggerState.Paused), await node.States(t1.Key, t2.Key));
        Assert.Equal("jobs", (await scheduler.GetJobGroupPause("jg2"))!.Reason);
        await scheduler.ResumeJobGroups(GroupMatcher<JobKey>.GroupEquals("jg2"));
        // Resuming the job group removes its pause record as well as unpausing its triggers.
        Assert.Null(await scheduler.GetJobGroupPause("jg2"));

        // PauseAll takes no details, so it is checked only through the two trigger states.
        await scheduler.PauseAll();
        Assert.Equal((TriggerState.Paused, TriggerState.Paused), await node.States(t1.Key, t2.Key));
        await scheduler.ResumeAll();
        Assert.Equal(bothNormal, await node.States(t1.Key, t2.Key));
    }

    // Rule: a pause record keeps its reason and requester cut to their maximum lengths.
    [Fact]
    public async Task Pause_record_is_cut_to_its_lengths()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = Jobs.Signal("unused").Build();
        var trigger = TriggerBuilder.Create().ForJob(job).StartAt(DateTimeOffset.UtcNow.AddHours(1)).Build();
        await node.Scheduler.ScheduleJob(job, trigger);
        // Each text runs five characters past its limit. Reading back exactly the maximum lengths
        // shows both were cut rather than stored whole.
        await node.Scheduler.PauseTriggerWith(trigger.Key, new PauseDetails
        {
            Reason = new string('r', PauseDetails.MaxReasonLength + 5), RequestedBy = new string('b', PauseDetails.MaxRequestedByLength + 5)
        });
        var pause = (await node.Scheduler.GetTriggerPause(trigger.Key))!;
        Assert.Equal((PauseDetails.MaxReasonLength, PauseDetails.MaxRequestedByLength), (pause.Reason!.Length, pause.RequestedBy!.Length));
    }
}
