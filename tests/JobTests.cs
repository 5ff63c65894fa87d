/*
 * Exercises job storage on a scheduler that is built but not started, so no trigger runs while
 * jobs are added, replaced, read and deleted under a fresh key prefix. Every check reads back
 * through the same scheduler, so each step sees the effects of the steps before it.
 */
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class JobTests(ValkeyServer server)
{
    /// <summary>
    /// Durable jobs can be stored with no trigger. The description defaults to null, so only the
    /// replacing copy of a carries one.
    /// </summary>
    private static IJobDetail Durable(string name, string group, string? description = null) =>
        JobBuilder.Create<SignalJob>().WithIdentity(name, group).WithDescription(description).StoreDurably().Build();

    // Jobs added with and without replace, read one or many, checked, deleted by keys and by
    // group matcher.
    [Fact]
    public async Task Jobs_are_added_read_and_deleted_by_keys_and_by_group()
    {
        await using var node = await Node.Start(server, Node.NewPrefix(), start: false);
        var scheduler = node.Scheduler;
        var (a, b, c) = (Durable("a", "g1"), Durable("b", "g1"), Durable("c", "g2"));
        foreach (var job in new[] { a, b, c }) await scheduler.AddJob(job, new AddJobOptions());

        await Assert.ThrowsAsync<ObjectAlreadyExistsException>(() => scheduler.AddJob(a, new AddJobOptions()).AsTask());
        await scheduler.AddJob(Durable("a", "g1", "replaced"), AddJobOptions.Replacing);
        Assert.Equal("replaced", (await scheduler.GetJobDetail(a.Key))!.Description);
        Assert.Equal(["a", "c"], (await scheduler.GetJobDetails([a.Key, c.Key])).Select(job => job.Key.Name));

        // Only keys that existed come back: "unknown" is left out, so the result holds b alone.
        Assert.Equal([b.Key], await scheduler.DeleteJobs([b.Key, new JobKey("unknown")]));
        // Only a is left in g1 because b was deleted above, and c in g2 is untouched.
        Assert.Equal([a.Key], await scheduler.DeleteJobs(GroupMatcher<JobKey>.GroupEquals("g1")));
        Assert.False(await scheduler.Exists(a.Key));
        Assert.True(await scheduler.DeleteJob(c.Key));
        Assert.False(await scheduler.Exists(c.Key));
    }
}
