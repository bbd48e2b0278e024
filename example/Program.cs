// Example host: starts Core.Job and runs one Print job per command-line argument.
using Core.Job;
using Core.Locking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Setting the content root to the binary's folder makes the host look for its configuration files
// next to the executable, whatever the working directory is.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    ContentRootPath = AppContext.BaseDirectory
});
// As a singleton, one lock table is shared by every run, so two runs with the same text hold the
// same key.
builder.Services.AddSingleton<ILockManager, InMemoryLockManager>();
builder.Services.WithApiJobs(builder.Configuration).AddJob<Print, PrintHandler>("Jobs:Print");

using var host = builder.Build();
await host.StartAsync();

var jobRun = host.Services.GetRequiredService<IJobRun>();
var started = 0;
foreach (var arg in args)
{
    // This returns once the job is queued, before the handler runs; because the handler holds the
    // lock for its 200 ms delay, a text repeated within that time gives AlreadyStarted.
    var status = await jobRun.RunAsync(new Print(arg), CancellationToken.None);
    Console.WriteLine($"\"{arg}\": {status}");
    if (status == JobStatus.Started)
        started++;
}

// Each started job releases the semaphore once. Waiting for that many releases keeps the host from
// stopping before every handler has printed.
for (var i = 0; i < started; i++)
    await PrintHandler.Handled.WaitAsync();
await host.StopAsync();

public record Print(string Text) : IJob, ILockKey
{
    public string GetLockKey() => Text;
}

public class PrintHandler : IJobHandler<Print>
{
    /// <summary>
    /// The count starts at 0, so each WaitAsync call waits for one handled job.
    /// </summary>
    public static readonly SemaphoreSlim Handled = new(0);

    public async Task Handle(JobStartEvent<Print> @event, CancellationToken cancellationToken)
    {
        await Task.Delay(200, cancellationToken);
        Console.WriteLine($"handled {@event.Data}, lock key {@event.LockKey}, created {@event.CreateDate:O}");
        Handled.Release();
    }
}
