using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class TriggerTests(ValkeyServer server)
{
    // Job 8: an update whose misfire instruction is of another trigger family fails whole.
    [Fact]
    public async Task UpdateTriggerDetails_refuses_a_misfire_instruction_of_another_family()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var job = Jobs.Signal("unused").Build();
        var trigger = TriggerBuilder.Create().ForJob(job).StartAt(DateTimeOffset.UtcNow.AddHours(1))
            .WithDescription("before").Build();
        await node.Scheduler.ScheduleJob(job, trigger);

        await Assert.ThrowsAnyAsync<SchedulerException>(() => node.Scheduler.UpdateTriggerDetails(trigger.Key,
            new TriggerDetailsUpdate().WithDescription("x").WithMisfireInstruction(CronTriggerMisfireInstruction.DoNothing)).AsTask());
        Assert.Equal("before", (await node.Scheduler.GetTrigger(trigger.Key))!.Description);
    }
}
