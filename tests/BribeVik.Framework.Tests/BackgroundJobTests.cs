using System.Collections.Concurrent;
using BribeVik.Framework.Background;
using BribeVik.Framework.Contexts;
using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Tests;

public record GreetingArgs(string Text);

public record FlakyArgs(int Id);

public class GreetingJob : IBackgroundJob<GreetingArgs>
{
    public static readonly ConcurrentQueue<string> Seen = new();

    public Task ExecuteAsync(GreetingArgs args, CancellationToken cancellationToken)
    {
        var context = EApplicationContext.Current;
        Seen.Enqueue($"{args.Text}|{context?.UserName}|{context?.Items["tenant"]}");
        return Task.CompletedTask;
    }
}

public class FlakyJob : IBackgroundJob<FlakyArgs>
{
    public static int Runs;

    public Task ExecuteAsync(FlakyArgs args, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Runs);
        throw new InvalidOperationException("always fails");
    }
}

public class BackgroundJobTests
{
    private static EBackgroundJobManager NewManager() => new EBackgroundJobManager(IocManager.Instance, new EBackgroundJobOptions
    {
        MaxRetryCount = 2,
        RetryBaseDelay = TimeSpan.FromMilliseconds(10),
        ShutdownGracePeriod = TimeSpan.FromSeconds(2)
    });

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(25);
        }
    }

    [Fact]
    public async Task A_job_registered_by_convention_runs_with_the_context_it_was_enqueued_under()
    {
        TestSupport.ResetContainer();
        GreetingJob.Seen.Clear();
        using var manager = NewManager();
        await manager.StartAsync();

        using (EApplicationContext.BeginScope(c => { c.UserName = "alice"; c.Items["tenant"] = "t1"; }))
        {
            await manager.EnqueueAsync(new GreetingArgs("hello"));
        }

        Assert.Null(EApplicationContext.Current);
        await WaitUntil(() => !GreetingJob.Seen.IsEmpty);
        Assert.Equal("hello|alice|t1", Assert.Single(GreetingJob.Seen));
    }

    [Fact]
    public async Task A_failing_job_is_retried_MaxRetryCount_times_then_dropped()
    {
        TestSupport.ResetContainer();
        FlakyJob.Runs = 0;
        using var manager = NewManager();
        await manager.StartAsync();

        await manager.EnqueueAsync(new FlakyArgs(1));
        await WaitUntil(() => Volatile.Read(ref FlakyJob.Runs) >= 3);
        await Task.Delay(200);

        Assert.Equal(3, FlakyJob.Runs);
    }

    [Fact]
    public async Task StopAsync_drops_what_is_queued()
    {
        TestSupport.ResetContainer();
        GreetingJob.Seen.Clear();
        var manager = NewManager();

        await manager.EnqueueAsync(new GreetingArgs("never"));
        await manager.StopAsync();
        await manager.StartAsync();
        await manager.EnqueueAsync(new GreetingArgs("late"));
        await Task.Delay(200);

        Assert.Empty(GreetingJob.Seen);
        manager.Dispose();
    }
}
