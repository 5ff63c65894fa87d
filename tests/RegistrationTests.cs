/*
 * Checks how UseValkey wires the store into dependency injection. A node built through it runs a
 * job, and a configuration section binds under overrides set in code. Invalid options fail when
 * first read or when the host starts. Starting and shutting down a node shows up in the cluster
 * view of another node on the same prefix. Each test uses a new key prefix, so data written by
 * other tests on the shared server stays out of view.
 */
using Elladex.Persistence.Scheduler.Builders.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

[Collection(ValkeyCollection.Name)]
public sealed class RegistrationTests(ValkeyServer server)
{
    /// <summary>
    /// Puts every key under the options section name, so a pair like ("LockTimeout", "00:00:09")
    /// becomes one in-memory entry inside that section.
    /// </summary>
    private static IConfiguration Section(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(
            values.Select(v => KeyValuePair.Create<string, string?>(ValkeyJobStoreOptions.SectionName + ":" + v.Key, v.Value))).Build();

    // UseValkey registers the store; the application's scheduler stores, fires and runs a job.
    [Fact]
    public async Task Scheduler_built_through_UseValkey_runs_a_stored_job()
    {
        await using var node = await Node.Start(server, Node.NewPrefix());
        var metadata = await node.Scheduler.GetMetadata();
        // The reported type name is assembly-qualified, so it starts with the full type name
        // followed by a comma.
        Assert.StartsWith(typeof(ValkeyJobStore).FullName + ",", metadata.JobStoreTypeName);
        Assert.True(metadata.JobStoreClustered);
        Assert.True(metadata.JobStorePersistent);
        var job = Jobs.Signal("run").Build();
        var trigger = TriggerBuilder.Create().WithIdentity("first").ForJob(job).StartNow().Build();
        await node.Scheduler.ScheduleJob(job, trigger);
        // The job writes its trigger's name to the "run" channel, so reading "first" within the
        // default 30 seconds shows the started scheduler fired it.
        Assert.Equal("first", await Signals.Next("run"));
    }

    // UseValkey(configuration) binds ValkeyClient:Scheduler, and values set in code win.
    [Fact]
    public async Task UseValkey_binds_the_configuration_section_under_values_set_in_code()
    {
        var prefix = Node.NewPrefix();
        var services = new ServiceCollection().AddLogging().AddSingleton(server.Multiplexer);
        // The section sets MaxConsecutiveFireFailures to 7, but the delegate sets 2, and 2 is what
        // the options report. LockTimeout is set only in the section, so it keeps the section's 9
        // seconds.
        new QuartzOptionBuilder(services).UseValkey(
            Section(("KeyPrefix", prefix), ("MaxConsecutiveFireFailures", "7"), ("LockTimeout", "00:00:09")),
            options => options.MaxConsecutiveFireFailures = 2);
        await using var provider = services.BuildServiceProvider();
        var options = provider.GetRequiredService<IOptions<ValkeyJobStoreOptions>>().Value;
        Assert.Equal((prefix, 2, TimeSpan.FromSeconds(9)), (options.KeyPrefix, options.MaxConsecutiveFireFailures, options.LockTimeout));

        var scheduler = await provider.GetRequiredService<ISchedulerFactory>().GetScheduler();
        await scheduler.AddJob(Jobs.Signal("unused").StoreDurably().Build(), new AddJobOptions());
        // Adding one job is enough for the job-groups key to exist. The key wraps the prefix and
        // scheduler name in braces, which a Redis-compatible server treats as a hash tag.
        Assert.True(server.Multiplexer.GetDatabase().KeyExists($"{{{prefix}:{scheduler.SchedulerName}}}:job-groups"));
        await scheduler.Shutdown();
    }

    // Invalid options stop the application's scheduler from starting.
    [Fact]
    public async Task Invalid_options_stop_the_host_from_starting()
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        builder.Services.AddSingleton(server.Multiplexer);
        // A failure threshold equal to the check-in interval breaks a validation rule. Building
        // the host still succeeds, and the error surfaces when the host starts.
        new QuartzOptionBuilder(builder.Services).UseValkey(options => options.NodeFailureThreshold = options.NodeCheckInInterval);
        builder.Services.AddQuartzHostedService();
        using var host = builder.Build();
        await Assert.ThrowsAsync<OptionsValidationException>(() => host.StartAsync());
    }

    // Rules of ValkeyJobStoreOptions.Validate and the Required prefix, each at its boundary.
    [Theory]
    [InlineData("KeyPrefix", "", false)]
    [InlineData("LockTimeout", "00:00:00", false)]
    [InlineData("LockWaitTimeout", "-00:00:01", false)]
    [InlineData("MisfireThreshold", "00:00:00.0005", false)]
    [InlineData("MisfireThreshold", "00:00:00.001", true)]
    [InlineData("MaxConsecutiveFireFailures", "-1", false)]
    [InlineData("MaxConsecutiveFireFailures", "0", true)]
    [InlineData("NodeCheckInInterval", "00:00:00", false)]
    [InlineData("NodeFailureThreshold", "00:00:07.5", false)]
    [InlineData("NodeFailureThreshold", "00:00:07.501", true)]
    public void Options_are_validated_by_each_rule(string name, string value, bool valid)
    {
        // Each case sets a single option from configuration, and no multiplexer is registered
        // because only reading the options is exercised. The pairs straddle each boundary: for
        // example, a misfire threshold of 0.5 ms fails while 1 ms passes, and a failure threshold
        // of 7.5 s fails while 7.501 s passes.
        var services = new ServiceCollection();
        new QuartzOptionBuilder(services).UseValkey(Section((name, value)));
        using var provider = services.BuildServiceProvider();
        var read = () => provider.GetRequiredService<IOptions<ValkeyJobStoreOptions>>().Value;
        // A valid value only has to read without throwing. An invalid one must name its option in
        // the validation message.
        if (valid) read();
        else Assert.Contains(name, Assert.Throws<OptionsValidationException>(read).Message);
    }

    // Starting checks this node in, where the other nodes see it; shutting down checks it out.
    [Fact]
    public async Task Start_checks_the_node_in_and_shutdown_checks_it_out()
    {
        var prefix = Node.NewPrefix();
        await using var started = await Node.Start(server, prefix, instanceId: "started");
        await using var observer = await Node.Start(server, prefix, start: false, instanceId: "observer");
        // Both nodes share a prefix, so the observer, although not started, lists the started node
        // as alive alongside itself.
        var node = Assert.Single(await observer.Scheduler.QueryClusterNodes(), n => !n.IsCurrentNode);
        Assert.Equal(("started", ClusterNodeState.Alive), (node.InstanceId, node.State));

        await started.Scheduler.Shutdown();
        // Right after shutdown the observer sees only itself, so shutting down removed the started
        // node from the cluster view at once.
        Assert.Equal("observer", Assert.Single(await observer.Scheduler.QueryClusterNodes()).InstanceId);
    }
}
