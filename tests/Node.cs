using Elladex.Persistence.Scheduler.Builders.Options;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Extensibility;
using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

/// <summary>
/// One scheduler node as an application builds it: its services, UseValkey and Quartz's factory.
/// </summary>
internal sealed class Node : IAsyncDisposable
{
    private readonly ServiceProvider provider;

    private Node(ServiceProvider provider, IScheduler scheduler)
    {
        this.provider = provider;
        Scheduler = scheduler;
    }

    public IScheduler Scheduler { get; }

    /// <summary>The store the scheduler created and uses.</summary>
    public ValkeyJobStore Store => (ValkeyJobStore)provider.GetRequiredService<IJobStore>();

    public static string NewPrefix() => Guid.NewGuid().ToString("N");

    /// <summary>A request for up to <paramref name="maxCount" /> triggers due within <paramref name="seconds" />.</summary>
    public static TriggerAcquisitionRequest Due(int maxCount = 1, double seconds = 5) =>
        new() { NoLaterThan = DateTimeOffset.UtcNow.AddSeconds(seconds), MaxCount = maxCount };

    public static async Task<Node> Start(ValkeyServer server, string prefix,
        Action<ValkeyJobStoreOptions>? options = null, Action<IQuartzBuilder>? quartz = null, bool start = true,
        string? instanceId = null, IConnectionMultiplexer? multiplexer = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(multiplexer ?? server.Multiplexer);
        new QuartzOptionBuilder(services).UseValkey(o =>
        {
            o.KeyPrefix = prefix;
            options?.Invoke(o);
        });
        services.AddQuartz(q =>
        {
            if (instanceId != null) q.ConfigureScheduler(s => (s.InstanceId, s.GenerateInstanceId) = (instanceId, false));
            quartz?.Invoke(q);
        });
        var provider = services.BuildServiceProvider();
        var scheduler = await provider.GetRequiredService<ISchedulerFactory>().GetScheduler();
        if (start) await scheduler.Start();
        return new Node(provider, scheduler);
    }

    /// <summary>Acquires the next trigger due within <paramref name="seconds" /> and fires it, as the
    /// scheduler's thread does; null when it is not fired.</summary>
    public async Task<TriggerFiredBundle?> FireNext(double seconds = 5)
    {
        var acquired = await Store.AcquireNextTriggers(Due(seconds: seconds));
        return acquired.Count == 0 ? null : (await Store.TriggersFired(acquired))[0].TriggerFiredBundle;
    }

    /// <summary>The states of two triggers, as the scheduler reports them.</summary>
    public async Task<(TriggerState, TriggerState)> States(TriggerKey first, TriggerKey second) =>
        (await Scheduler.GetTriggerState(first), await Scheduler.GetTriggerState(second));

    public ValueTask Complete(TriggerFiredBundle fired, SchedulerInstruction instruction) =>
        Store.FiringComplete(new TriggeredJobCompleteContext
        {
            Trigger = fired.Trigger, JobDetail = fired.JobDetail, Instruction = instruction
        });

    public async ValueTask DisposeAsync()
    {
        await Scheduler.Shutdown(true);
        await provider.DisposeAsync();
    }
}
