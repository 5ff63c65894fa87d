using System.Collections.Concurrent;
using System.Threading.Channels;
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

/// <summary>
/// Channels a test awaits: a run of <see cref="SignalJob" /> writes its job's name to the channel its
/// data names.
/// </summary>
internal static class Signals
{
    private static readonly ConcurrentDictionary<string, Channel<string>> channels = new();

    public static Channel<string> Of(string name) => channels.GetOrAdd(name, _ => Channel.CreateUnbounded<string>());

    public static async Task<string> Next(string name, int seconds = 30)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        return await Of(name).Reader.ReadAsync(timeout.Token);
    }
}

internal static class Jobs
{
    public static JobBuilder<SignalJob> Signal(string channel) =>
        JobBuilder.Create<SignalJob>().WithIdentity(Guid.NewGuid().ToString("N")).UsingJobData("signal", channel);
}

internal class SignalJob : IJob
{
    public ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        Signals.Of(context.MergedJobDataMap.GetString("signal")!).Writer.TryWrite(context.JobDetail.Key.Name);
        return default;
    }
}
