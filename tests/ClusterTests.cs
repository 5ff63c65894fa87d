using Quartz;
using Quartz.Extensibility;
using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class ClusterTests(ValkeyServer server)
{
    private static void Short(ValkeyJobStoreOptions options) =>
        (options.NodeCheckInInterval, options.NodeFailureThreshold) = (TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));

    /// <summary>
    /// A node that checks in, does <paramref name="work" /> on the store, and then loses its
    /// connection for good, as a killed process does.
    /// </summary>
    private async Task Die(string prefix, Func<Node, Task> work)
    {
        var connection = await ConnectionMultiplexer.ConnectAsync(server.Address);
        var node = await Node.Start(server, prefix, Short, start: false, instanceId: "dead", multiplexer: connection);
        await node.Store.SchedulerStarted();
        await work(node);
        await connection.DisposeAsync();
        // Stops its check-in loop; the check-out fails, as a killed process never checks out.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => node.DisposeAsync().AsTask());
    }

    private static async Task<ClusterNodeState?> WaitForState(Node observer, string instanceId, ClusterNodeState state)
    {
        ClusterNodeState? seen = null;
        for (var i = 0; i < 100 && seen != state; i++, await Task.Delay(100))
            seen = (await observer.Scheduler.QueryClusterNodes()).SingleOrDefault(n => n.InstanceId == instanceId)?.State;
        return seen;
    }

    // Every checked-in node with its state as its check-ins age, and this node.
    [Fact]
    public async Task Cluster_nodes_age_from_alive_to_overdue_to_failed()
    {
        var prefix = Node.NewPrefix();
        await using var observer = await Node.Start(server, prefix, Short, start: false, instanceId: "observer");
        await Die(prefix, _ => Task.CompletedTask);
        Assert.Equal(ClusterNodeState.Alive, (await observer.Scheduler.QueryClusterNodes()).Single(n => n.InstanceId == "dead").State);
        Assert.Equal(ClusterNodeState.Overdue, await WaitForState(observer, "dead", ClusterNodeState.Overdue));
        Assert.Equal(ClusterNodeState.Failed, await WaitForState(observer, "dead", ClusterNodeState.Failed));
        Assert.True((await observer.Scheduler.QueryClusterNodes()).Single(n => n.InstanceId == "observer").IsCurrentNode);
    }

    // A failed node's acquired trigger returns to the schedule, its running job that requests
    // recovery is fired again, and the job's blocked trigger is released.
    [Fact]
    public async Task Failed_node_work_is_recovered_by_a_live_node()
    {
        var prefix = Node.NewPrefix();
        var job = Jobs.Signal("failed-node").RequestRecovery().DisallowConcurrentExecution().Build();
        var other = Jobs.Signal("failed-node").Build();
        var now = DateTimeOffset.UtcNow;
        await Die(prefix, async dead =>
        {
            await dead.Scheduler.ScheduleJob(job, [
                TriggerBuilder.Create().WithIdentity("running").ForJob(job).StartAt(now).Build(),
                TriggerBuilder.Create().WithIdentity("blocked").ForJob(job).StartAt(now.AddSeconds(1)).Build()
            ], new ScheduleJobOptions());
            await dead.Scheduler.ScheduleJob(other, TriggerBuilder.Create().WithIdentity("acquired").ForJob(other).StartAt(now.AddSeconds(1)).Build());
            Assert.NotNull(await dead.FireNext());
            Assert.Equal("acquired", Assert.Single(await dead.Store.AcquireNextTriggers(Node.Due(5))).Key.Name);
        });

        await using var survivor = await Node.Start(server, prefix, Short, instanceId: "survivor");
        var runs = new[] { await Signals.Next("failed-node"), await Signals.Next("failed-node"), await Signals.Next("failed-node") };
        Assert.Equal(["acquired", "blocked", "recover_dead_"], runs.Select(name => name.StartsWith("recover_dead_") ? "recover_dead_" : name).Order());
    }

    // A non-concurrent job's trigger acquired by another node is blocked when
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

        var onA = await a.Store.AcquireNextTriggers(Node.Due());
        var onB = await b.Store.AcquireNextTriggers(Node.Due());
        var fired = (await a.Store.TriggersFired(onA))[0].TriggerFiredBundle!;
        Assert.Null((await b.Store.TriggersFired(onB))[0].TriggerFiredBundle);
        Assert.Equal(TriggerState.Blocked, await a.Scheduler.GetTriggerState(onB[0].Key));

        await a.Complete(fired, SchedulerInstruction.NoInstruction);
        Assert.Equal(TriggerState.Normal, await a.Scheduler.GetTriggerState(onB[0].Key));
    }

    // A CancelPrevious trigger whose firing runs on another node is held back
    // rather than fired beside it, and fires once that firing completes.
    [Fact]
    public async Task Cancel_previous_trigger_waits_for_its_firing_on_another_node()
    {
        var prefix = Node.NewPrefix();
        await using var a = await Node.Start(server, prefix, start: false, instanceId: "a");
        await using var b = await Node.Start(server, prefix, start: false, instanceId: "b");
        var job = Jobs.Signal("unused").Build();
        await a.Scheduler.ScheduleJob(job, TriggerBuilder.Create().WithIdentity("t").ForJob(job).StartNow()
            .WithOverlapPolicy(OverlapPolicy.CancelPrevious).WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromSeconds(1)).RepeatForever()).Build());
        var running = (await a.FireNext())!;

        Assert.Null(await b.FireNext());
        Assert.Null(await b.FireNext());
        await a.Complete(running, SchedulerInstruction.NoInstruction);
        Assert.NotNull(await b.FireNext());
    }

    // The instance a node left behind, with a running job that requests recovery, is
    // recovered when the next node starts; the job runs again as recovering, and the finished
    // one-shot trigger and then its non-durable job leave the store.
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

    // An automatic pin is claimed by the node that fires the trigger, an explicit pin to a
    // live node holds, and a pin to a node that is not live does not.
    [Fact]
    public async Task Preferred_nodes_are_claimed_held_and_released()
    {
        var prefix = Node.NewPrefix();
        await using var a = await Node.Start(server, prefix, start: false, instanceId: "a");
        await using var b = await Node.Start(server, prefix, start: false, instanceId: "b");
        await a.Store.SchedulerStarted();
        await b.Store.SchedulerStarted();
        var job = Jobs.Signal("unused").Build();
        ITrigger Pinned(string name, PreferredNode node) => TriggerBuilder.Create().WithIdentity(name).ForJob(job).StartNow()
            .WithPreferredNode(node).WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromSeconds(1)).RepeatForever()).Build();
        await a.Scheduler.ScheduleJob(job, [Pinned("auto", PreferredNode.Auto), Pinned("b", PreferredNode.For("b")), Pinned("gone", PreferredNode.For("gone"))],
            new ScheduleJobOptions());

        var onA = await a.Store.AcquireNextTriggers(Node.Due(5));
        Assert.Equal(["auto", "gone"], onA.Select(t => t.Key.Name).Order());
        await a.Store.TriggersFired(onA);
        Assert.Equal("a", (await a.Scheduler.GetTrigger(new TriggerKey("auto")))!.PreferredNode.Node);
        Assert.Equal(["b"], (await b.Store.AcquireNextTriggers(Node.Due(5))).Select(t => t.Key.Name));
    }

    // An acquisition that is no longer the node's own (its trigger replaced and acquired
    // again by another node) neither fires nor undoes the newer acquisition, which fires.
    [Fact]
    public async Task Stale_acquisition_is_neither_fired_nor_released()
    {
        var prefix = Node.NewPrefix();
        await using var a = await Node.Start(server, prefix, start: false, instanceId: "a");
        await using var b = await Node.Start(server, prefix, start: false, instanceId: "b");
        var job = Jobs.Signal("unused").Build();
        ITrigger Every() => TriggerBuilder.Create().WithIdentity("t").ForJob(job).StartNow()
            .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromSeconds(1)).RepeatForever()).Build();
        await a.Scheduler.ScheduleJob(job, Every());
        var stale = await a.Store.AcquireNextTriggers(Node.Due());
        await a.Scheduler.RescheduleJob(stale[0].Key, Every());
        var newer = await b.Store.AcquireNextTriggers(Node.Due());

        Assert.Null((await a.Store.TriggersFired(stale))[0].TriggerFiredBundle);
        await a.Store.ReleaseAcquiredTrigger(stale[0]);
        Assert.NotNull((await b.Store.TriggersFired(newer))[0].TriggerFiredBundle);
    }

    // Several schedulers on one server fire each occurrence exactly once.
    [Fact]
    public async Task Several_schedulers_fire_each_occurrence_once()
    {
        var prefix = Node.NewPrefix();
        await using var a = await Node.Start(server, prefix, instanceId: "a");
        await using var b = await Node.Start(server, prefix, instanceId: "b");
        await using var c = await Node.Start(server, prefix, instanceId: "c");
        var job = Jobs.Signal("cluster-once").Build();
        await a.Scheduler.ScheduleJob(job, TriggerBuilder.Create().ForJob(job).StartNow()
            .WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromMilliseconds(500)).WithRepeatCount(5)).Build());
        for (var run = 0; run < 6; run++) await Signals.Next("cluster-once");
        Assert.Empty(await Signals.During("cluster-once", 2));
    }
}
