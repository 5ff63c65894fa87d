using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class RegistrationTests(ValkeyServer server)
{
    // Job 1: UseValkey registers the store; the application's scheduler stores, fires and runs a job.
    [Fact]
    public async Task Scheduler_built_through_UseValkey_runs_a_stored_job()
    {
        await using var node = await Node.Start(server, Guid.NewGuid().ToString("N"));
        var metadata = await node.Scheduler.GetMetadata();
        Assert.StartsWith(typeof(ValkeyJobStore).FullName + ",", metadata.JobStoreTypeName);
        Assert.True(metadata.JobStoreClustered);
        var job = Jobs.Signal("run").Build();
        var trigger = TriggerBuilder.Create().WithIdentity("first").ForJob(job).StartNow().Build();
        await node.Scheduler.ScheduleJob(job, trigger);
        Assert.Equal("first", await Signals.Next("run"));
    }
}
