/*
 * These tests run the job system in-process, using the in-memory lock manager and a configuration
 * that maps each job's publisher and consumer to one exchange. xUnit builds a new class instance
 * for each test, so each test gets a fresh host and Probe. Handlers wait on Probe.Gate until the
 * test opens it, which keeps the job's lock held in the meantime. Probe.Handled tells the test
 * that a handler has run.
 */
using System.Threading.Channels;
using Core.Locking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Core.Job.Tests;

public record TestJob(string Key) : IJob, ILockKey
{
    /// <summary>
    /// A null Key makes the lock key itself throw. FailedLockKeyLeavesTheLockOfAnotherRun uses
    /// this.
    /// </summary>
    public string GetLockKey() => Key ?? throw new ArgumentNullException(nameof(Key));
}

public record PlainJob(int Number) : IJob;

/// <summary>
/// No AddJob call names this type.
/// </summary>
public record NeverAddedJob : IJob;

public record UnresolvableJob : IJob;

/// <summary>
/// Uri is not registered, so the consumer cannot resolve this handler.
/// </summary>
public sealed class UnresolvableHandler(Uri notRegistered) : IJobHandler<UnresolvableJob>
{
    public Task Handle(JobStartEvent<UnresolvableJob> @event, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// What the handlers of one test host see: a gate that holds them, and the events they took.
/// </summary>
public sealed class Probe
{
    /// <summary>
    /// Continuations run asynchronously, so a test's SetResult does not run the waiting handlers
    /// inline on the test's own thread.
    /// </summary>
    public readonly TaskCompletionSource Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly Channel<object> Handled = Channel.CreateUnbounded<object>();
    public bool Throw;
}

public sealed class TestHandler(Probe probe) : IJobHandler<TestJob>, IJobHandler<PlainJob>
{
    public Task Handle(JobStartEvent<TestJob> @event, CancellationToken cancellationToken) => Take(@event);

    public Task Handle(JobStartEvent<PlainJob> @event, CancellationToken cancellationToken) => Take(@event);

    /// <summary>
    /// The handler records the event before it throws, so a test can await Handled even when Throw
    /// is set.
    /// </summary>
    private async Task Take(object @event)
    {
        await probe.Gate.Task;
        await probe.Handled.Writer.WriteAsync(@event);
        if (probe.Throw)
            throw new InvalidOperationException("handler failed");
    }
}

public class JobTests : IAsyncLifetime
{
    private readonly Probe _probe = new();
    private IHost _host = null!;

    private IJobRun JobRun => _host.Services.GetRequiredService<IJobRun>();

    public async Task InitializeAsync()
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        // A job's publisher and consumer name the same exchange so the bus joins them. Each job
        // has its own exchange, which keeps the queues apart.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Jobs:Test:publisher:Exchange"] = "test",
            ["Jobs:Test:consumer:Exchange"] = "test",
            ["Jobs:Plain:publisher:Exchange"] = "plain",
            ["Jobs:Plain:consumer:Exchange"] = "plain",
            ["Jobs:Unresolvable:publisher:Exchange"] = "unresolvable",
            ["Jobs:Unresolvable:consumer:Exchange"] = "unresolvable"
        });
        builder.Services.AddSingleton<ILockManager, InMemoryLockManager>().AddSingleton(_probe);
        builder.Services.WithApiJobs(builder.Configuration)
            .AddJob<TestJob, TestHandler>("Jobs:Test")
            .AddJob<PlainJob, TestHandler>("Jobs:Plain")
            .AddJob<UnresolvableJob, UnresolvableHandler>("Jobs:Unresolvable");
        _host = builder.Build();
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // Opening the gate lets any handler still waiting finish, so no consumer is left blocked
        // while the host stops.
        _probe.Gate.TrySetResult();
        await _host.StopAsync();
        _host.Dispose();
    }

    private Task<JobStatus> Run<T>(T data) where T : IJob => JobRun.RunAsync(data, CancellationToken.None);

    private async Task<object> Handled()
    {
        // The timeout turns a handler that never runs into a failed test instead of a hang.
        return await _probe.Handled.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The consumer frees the lock just after the handler returns, so this retries for up to 10 s.
    /// </summary>
    private async Task<JobStatus> RunOnceFree<T>(T data) where T : IJob
    {
        var status = await Run(data);
        // 500 tries 20 ms apart give the 10 s limit.
        for (var i = 0; i < 500 && status == JobStatus.AlreadyStarted; i++)
        {
            await Task.Delay(20);
            status = await Run(data);
        }
        return status;
    }

    [Fact]
    public async Task StartedJobReachesItsHandler()
    {
        var before = DateTimeOffset.Now;
        _probe.Gate.SetResult();

        // The gate is already open, so the handler runs at once.
        Assert.Equal(JobStatus.Started, await Run(new TestJob("k")));

        var @event = Assert.IsType<JobStartEvent<TestJob>>(await Handled());
        Assert.Equal(new TestJob("k"), @event.Data);
        Assert.Equal("k", @event.LockKey);
        Assert.InRange(@event.CreateDate, before, DateTimeOffset.Now);
    }

    [Fact]
    public async Task SameKeyIsAlreadyStartedUntilTheHandlerHasRun()
    {
        // The gate stays closed, so the first handler keeps the "k" lock and the second run is
        // refused.
        Assert.Equal(JobStatus.Started, await Run(new TestJob("k")));
        Assert.Equal(JobStatus.AlreadyStarted, await Run(new TestJob("k")));

        _probe.Gate.SetResult();
        await Handled();

        // Opening the gate and awaiting Handled lets the handler finish, which frees the lock.
        Assert.Equal(JobStatus.Started, await RunOnceFree(new TestJob("k")));
    }

    [Fact]
    public async Task LockKeyLocksPerItemAndFallsBackToTheJobName()
    {
        // The gate stays closed, so every lock taken here stays held. A blank key " " falls back
        // to the job name "TestJob", so TestJob("TestJob") then finds that key taken. PlainJob has
        // no lock key, so PlainJob(2) collides with PlainJob(1).
        Assert.Equal(JobStatus.Started, await Run(new TestJob("a")));
        Assert.Equal(JobStatus.Started, await Run(new TestJob("b")));
        Assert.Equal(JobStatus.Started, await Run(new TestJob(" ")));
        Assert.Equal(JobStatus.AlreadyStarted, await Run(new TestJob(nameof(TestJob))));
        Assert.Equal(JobStatus.Started, await Run(new PlainJob(1)));
        Assert.Equal(JobStatus.AlreadyStarted, await Run(new PlainJob(2)));
    }

    [Fact]
    public async Task FailedPublishAnswersThrownExceptionAndFreesTheLock()
    {
        // An already cancelled token makes the publish fail. RunAsync answers ThrownException
        // instead of throwing, and the next run shows that the lock was freed.
        var cancelled = new CancellationToken(canceled: true);

        Assert.Equal(JobStatus.ThrownException, await JobRun.RunAsync(new TestJob("k"), cancelled));
        Assert.Equal(JobStatus.Started, await Run(new TestJob("k")));
    }

    [Fact]
    public async Task FailedLockKeyLeavesTheLockOfAnotherRun()
    {
        // This run holds the key "TestJob". A null key then fails, and that failed run must not
        // release "TestJob", so the third run is still refused.
        Assert.Equal(JobStatus.Started, await Run(new TestJob(nameof(TestJob))));

        Assert.Equal(JobStatus.ThrownException, await Run(new TestJob(null!)));
        Assert.Equal(JobStatus.AlreadyStarted, await Run(new TestJob(nameof(TestJob))));
    }

    [Fact]
    public async Task ThrowingHandlerStillFreesTheLock()
    {
        // The handler throws only after it has recorded the event, so awaiting Handled means it
        // has run.
        _probe.Throw = true;
        _probe.Gate.SetResult();
        Assert.Equal(JobStatus.Started, await Run(new TestJob("k")));
        await Handled();

        Assert.Equal(JobStatus.Started, await RunOnceFree(new TestJob("k")));
    }

    [Fact]
    public async Task UnresolvableHandlerStillFreesTheLock()
    {
        // The handler never resolves and so never writes to Handled. RunOnceFree therefore retries
        // until the lock is freed.
        Assert.Equal(JobStatus.Started, await Run(new UnresolvableJob()));

        Assert.Equal(JobStatus.Started, await RunOnceFree(new UnresolvableJob()));
    }

    [Fact]
    public async Task JobTypeNeverAddedThrows()
    {
        // A job type that was never added makes RunAsync throw instead of answering a status.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new NeverAddedJob()));
    }
}
