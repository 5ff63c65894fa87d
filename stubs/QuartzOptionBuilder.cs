// Stand-in for the maker's base package Elladex.Persistence.Scheduler, which no registry serves:
// only what this library calls, handing the store's configuration to Quartz's own registration.
using Microsoft.Extensions.DependencyInjection;
using Quartz;

namespace Elladex.Persistence.Scheduler.Builders.Options;

/// <summary>
/// Registers the application's Quartz scheduler with the store chosen through <see cref="UseStore" />.
/// </summary>
public class QuartzOptionBuilder(IServiceCollection serviceCollection)
{
    public IServiceCollection ServiceCollection { get; } = serviceCollection;

    /// <summary>
    /// Registers the scheduler through Quartz's AddQuartz with the given store configuration.
    /// </summary>
    public QuartzOptionBuilder UseStore(Action<IQuartzBuilder> configure)
    {
        ServiceCollection.AddQuartz(configure);
        return this;
    }
}
