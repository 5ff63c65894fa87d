/*
 * Registers ValkeyJobStore as Quartz's job store, together with its options, either from code
 * alone or from the configuration section followed by code. Both overloads run RegisterOptions and
 * then UseStore. Options go through data-annotation validation, which includes the Validate
 * method, when the host starts. An invalid value, such as a NodeFailureThreshold that is not above
 * NodeCheckInInterval, therefore fails startup instead of failing on first use.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Quartz;
using Elladex.Persistence.Scheduler.Builders.Options;
using Elladex.Persistence.Scheduler.Options;

namespace Elladex.Persistence.Scheduler.Valkey;

/// <summary>
/// Указывает <see cref="ValkeyJobStore" /> как постоянное хранилище Quartz.
/// </summary>
public static class ValkeyQuartzExtensions
{
    /// <summary>
    /// Использует <see cref="ValkeyJobStore" /> с пользовательскими параметрами.
    /// </summary>
    public static QuartzOptionBuilder UseValkey(
        this QuartzOptionBuilder builder,
        Action<ValkeyJobStoreOptions>? configure = null,
        Action<PersistenceSchedulerOptions>? configureScheduler = null
    )
    {
        ArgumentNullException.ThrowIfNull(builder);

        // A null configure delegate becomes a no-op, so both overloads build the same options
        // chain.
        RegisterOptions(builder, options => options.Configure(configure ?? (_ => { })), configureScheduler);

        return UseStore(builder);
    }

    /// <summary>
    /// Использует <see cref="ValkeyJobStore" /> с параметрами из
    /// конфигурации.
    /// Раздел по умолчанию — <see cref="ValkeyJobStoreOptions.SectionName" />.
    /// </summary>
    public static QuartzOptionBuilder UseValkey(
        this QuartzOptionBuilder builder,
        IConfiguration configuration,
        Action<ValkeyJobStoreOptions>? configure = null,
        Action<PersistenceSchedulerOptions>? configureScheduler = null
    )
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(configuration);

        // Bind is applied before configure, so values set in code override values read from the
        // section.
        RegisterOptions(
            builder,
            options => options
                .Bind(configuration.GetSection(ValkeyJobStoreOptions.SectionName))
                .Configure(configure ?? (_ => { })),
            configureScheduler
        );

        return UseStore(builder);
    }

    private static void RegisterOptions(
        QuartzOptionBuilder                  builder,
        Func<OptionsBuilder<ValkeyJobStoreOptions>, OptionsBuilder<ValkeyJobStoreOptions>> configure,
        Action<PersistenceSchedulerOptions>? configureScheduler
    )
    {
        // ValidateOnStart makes options validation run at host startup rather than on the first
        // options read.
        configure(builder.ServiceCollection.AddOptions<ValkeyJobStoreOptions>())
            .ValidateDataAnnotations()
            .ValidateOnStart();

        // Scheduler options are configured only when a delegate is given. Otherwise nothing is
        // registered for them here.
        if (configureScheduler is not null)
        {
            builder.ServiceCollection.Configure(configureScheduler);
        }
    }

    private static QuartzOptionBuilder UseStore(QuartzOptionBuilder builder)
    {
        return builder.UseStore(quartz =>
        {
            quartz.ConfigureScheduler(scheduler =>
            {
                // Quartz generates the scheduler instance id instead of using a fixed value.
                scheduler.GenerateInstanceId = true;
            });

            quartz.UseJobStore<ValkeyJobStore>();
        });
    }
}
