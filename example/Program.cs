// The host's part: a connection to the server, the store registered through UseValkey, one
// repeating job, and Quartz's hosted service. Server: setting Valkey (default localhost:6379).
using Elladex.Persistence.Scheduler.Builders.Options;
using Elladex.Persistence.Scheduler.Valkey;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using StackExchange.Redis;

var builder = Host.CreateApplicationBuilder(args);
var server = builder.Configuration["Valkey"] ?? "localhost:6379";
builder.Services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(server));
new QuartzOptionBuilder(builder.Services).UseValkey(builder.Configuration);
builder.Services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);

var host = builder.Build();
var scheduler = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
var job = JobBuilder.Create<HelloJob>().WithIdentity("hello").Build();
var trigger = TriggerBuilder.Create().WithIdentity("hello").ForJob(job)
    .StartNow().WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromSeconds(5)).RepeatForever()).Build();
try
{
    await scheduler.ScheduleJob(job, trigger);
}
catch (ObjectAlreadyExistsException)
{
    // A second copy of the example, or a restart, keeps the job and trigger already stored.
}
await host.RunAsync();

internal sealed class HelloJob : IJob
{
    public ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        Console.WriteLine($"{DateTime.Now:T} hello from {context.Scheduler.SchedulerInstanceId}");
        return default;
    }
}
