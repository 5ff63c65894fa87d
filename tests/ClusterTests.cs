using Quartz;
using Quartz.Extensibility;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class ClusterTests(ValkeyServer server)
{
    private static TriggerAcquisitionRequest Due(int maxCount = 1) =>
        new() { NoLaterThan = DateTimeOffset.UtcNow.AddSeconds(5), MaxCount = maxCount };

    // Job 16 across nodes: a non-concurrent job's trigger acquired by another node is blocked when
    // the job fires, and released when that firing completes.
    [Fact]
    public async Task Non_concurrent_job_blocks_its_trigger_acquired_by_another_node()
    {
        var prefix = Node.NewPrefix();
        await using var a = await Node.Start(server, prefix, start: false, instanceId: "a");
        await using var b = await Node.Start(server, prefix, start: false, instanceId: "b");
        var job = Jobs.Signal("serial-nodes").DisallowConcurrentExecution().Build();
        var t1 = TriggerBuilder.Create().WithIdentity("t1").ForJob(job).StartNow().Build();
        var t2 = TriggerBuilder.Create().WithIdentity("t2").ForJob(job).StartNow().Build();
        await a.Scheduler.ScheduleJob(job, [t1, t2], new ScheduleJobOptions());

        var onA = await a.Store.AcquireNextTriggers(Due());
        var onB = await b.Store.AcquireNextTriggers(Due());
        var fired = (await a.Store.TriggersFired(onA))[0].TriggerFiredBundle!;
        Assert.Null((await b.Store.TriggersFired(onB))[0].TriggerFiredBundle);
        Assert.Equal(TriggerState.Blocked, await a.Scheduler.GetTriggerState(onB[0].Key));

        await a.Complete(fired, SchedulerInstruction.NoInstruction);
        Assert.Equal(TriggerState.Normal, await a.Scheduler.GetTriggerState(onB[0].Key));
    }

    // Job 25: a node that died holding a running job that requests recovery; the node that starts
    // next fires the job again as recovering, and the finished one-shot trigger and then its
    // non-durable job leave the store.
    [Fact]
    public async Task Recovery_reruns_a_dead_node_job_and_removes_its_finished_trigger_and_job()
    {
        var prefix = Node.NewPrefix();
        await using var dead = await Node.Start(server, prefix, start: false, instanceId: "dead");
        var job = Jobs.Signal("recovered").RequestRecovery().Build();
        var trigger = TriggerBuilder.Create().WithIdentity("once").ForJob(job).StartNow().Build();
        await dead.Scheduler.ScheduleJob(job, trigger);
        Assert.NotNull(await dead.FireNext());

        await using var survivor = await Node.Start(server, prefix, instanceId: "survivor");
        Assert.False(await survivor.Scheduler.Exists(trigger.Key));
        Assert.StartsWith("recover_dead_", await Signals.Next("recovered"));
        for (var i = 0; i < 100 && await survivor.Scheduler.Exists(job.Key); i++) await Task.Delay(100);
        Assert.False(await survivor.Scheduler.Exists(job.Key));
    }
}
