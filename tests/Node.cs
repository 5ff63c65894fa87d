using Elladex.Persistence.Scheduler.Builders.Options;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Extensibility;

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

    public static async Task<Node> Start(ValkeyServer server, string prefix,
        Action<ValkeyJobStoreOptions>? options = null, Action<IQuartzBuilder>? quartz = null, bool start = true)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(server.Multiplexer);
        new QuartzOptionBuilder(services).UseValkey(o =>
        {
            o.KeyPrefix = prefix;
            options?.Invoke(o);
        });
        services.AddQuartz(q => quartz?.Invoke(q));
        var provider = services.BuildServiceProvider();
        var scheduler = await provider.GetRequiredService<ISchedulerFactory>().GetScheduler();
        if (start) await scheduler.Start();
        return new Node(provider, scheduler);
    }

    public async ValueTask DisposeAsync()
    {
        await Scheduler.Shutdown(true);
        await provider.DisposeAsync();
    }
}
