using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class FiringTests(ValkeyServer server)
{
    // Job 18: a retry queued by one firing survives the completion of another firing of the same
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
        var second = (await node.FireNext())!;

        second.Trigger.RetryAttempt = 1;
        second.Trigger.NextFireTimeUtc = DateTimeOffset.UtcNow.AddSeconds(2);
        await node.Complete(second, SchedulerInstruction.RetryTrigger);
        await node.Complete(first, SchedulerInstruction.NoInstruction);

        Assert.Equal(1, (await node.Store.GetTrigger(trigger.Key))!.RetryAttempt);
    }
}
