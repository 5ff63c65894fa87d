using System.Collections.Concurrent;
using System.Threading.Channels;
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

/// <summary>
/// Channels a test awaits: each run of <see cref="SignalJob" /> writes its trigger's name to the
/// channel its data names.
/// </summary>
internal static class Signals
{
    private static readonly ConcurrentDictionary<string, Channel<string>> channels = new();
    private static readonly ConcurrentDictionary<string, int> runs = new();

    public static Channel<string> Of(string name) => channels.GetOrAdd(name, _ => Channel.CreateUnbounded<string>());

    public static int CountRun(string name) => runs.AddOrUpdate(name, 1, (_, count) => count + 1);

    public static async Task<string> Next(string name, int seconds = 30)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        return await Of(name).Reader.ReadAsync(timeout.Token);
    }

    /// <summary>The names signalled within the given time, for a test that counts runs.</summary>
    public static async Task<List<string>> During(string name, double seconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        var names = new List<string>();
        while (Of(name).Reader.TryRead(out var next)) names.Add(next);
        return names;
    }
}

internal static class Jobs
{
    /// <summary>
    /// A job whose runs signal <paramref name="channel" />; data "failN" makes run N throw after it
    /// signals.
    /// </summary>
    public static JobBuilder<SignalJob> Signal(string channel) =>
        JobBuilder.Create<SignalJob>().WithIdentity(Guid.NewGuid().ToString("N")).UsingJobData("signal", channel);
}

internal class SignalJob : IJob
{
    public ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        var data = context.MergedJobDataMap;
        var channel = data.GetString("signal")!;
        var run = Signals.CountRun(channel);
        Signals.Of(channel).Writer.TryWrite(context.Trigger.Key.Name);
        if (data.ContainsKey("fail" + run)) throw new JobExecutionException("planned failure of run " + run);
        return default;
    }
}
