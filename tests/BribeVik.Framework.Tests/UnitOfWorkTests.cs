/*
 * Tests unit of work scopes, each of which runs inside an ambient System.Transactions transaction.
 * Volatile enlistments record whether that transaction committed or rolled back, and the outcomes
 * are checked after the scopes are disposed. The constructor resets the container and settings, so
 * every test starts with no current unit of work. The tests cover commit and rollback, reuse of a
 * finished scope, nesting, retries in ExecuteAsync, and the repository warning about writes made
 * outside a scope.
 */
using System.Transactions;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Domain.Uow;
using Castle.Core.Logging;

namespace BribeVik.Framework.Tests;

public class UnitOfWorkTests
{
    /// <summary>A transactional resource that records how its transaction ended.</summary>
    private sealed class Resource : IEnlistmentNotification
    {
        public string Outcome { get; private set; } = "none";

        /// <summary>
        /// Reads Transaction.Current, so it must be called while a scope is open. The enlistment is
        /// volatile, so its outcome is kept only in memory.
        /// </summary>
        public static Resource Enlist()
        {
            var resource = new Resource();
            Transaction.Current.EnlistVolatile(resource, EnlistmentOptions.None);
            return resource;
        }

        /// <summary>
        /// Always votes yes, so only the scope's own choice decides between Commit and Rollback.
        /// </summary>
        public void Prepare(PreparingEnlistment preparingEnlistment) => preparingEnlistment.Prepared();

        public void Commit(Enlistment enlistment) { Outcome = "committed"; enlistment.Done(); }

        public void Rollback(Enlistment enlistment) { Outcome = "rolled back"; enlistment.Done(); }

        /// <summary>
        /// Leaves Outcome unchanged, so an in-doubt ending still reads as "none".
        /// </summary>
        public void InDoubt(Enlistment enlistment) => enlistment.Done();
    }

    private sealed class SerializationFailure : Exception
    {
        /// <summary>
        /// The retry test expects ExecuteAsync to treat this exception as transient, while it does
        /// not rerun a plain InvalidOperationException. The exception carries nothing but this
        /// code.
        /// </summary>
        public string SqlState => "40001";
    }

    private sealed class ListLogger : LevelFilteredLogger
    {
        public readonly List<string> Warnings = new();

        public ListLogger() : base(LoggerLevel.Debug) { }

        /// <summary>
        /// Returns itself, so warnings from any child logger land in the same list.
        /// </summary>
        public override ILogger CreateChildLogger(string loggerName) => this;

        protected override void Log(LoggerLevel loggerLevel, string loggerName, string message, Exception exception)
        {
            if (loggerLevel == LoggerLevel.Warn) Warnings.Add(message);
        }
    }

    public UnitOfWorkTests()
    {
        TestSupport.ResetContainer();
        TestSupport.UseSettings();
    }

    /// <summary>
    /// Resolved again on every read, and null when no scope is open.
    /// </summary>
    private static IUnitOfWork Current => IocManager.Instance.Resolve<ICurrentUnitOfWorkProvider>().Current;

    [Fact]
    public async Task Commit_commits_and_a_block_left_without_it_rolls_back()
    {
        Resource committed, rolledBack, committedAsync;
        using (var scope = EUnitOfWorkScope.Begin())
        {
            committed = Resource.Enlist();
            Assert.Equal(scope.UnitOfWorkId, Current.Id);
            scope.Commit();
        }

        // Disposing the scope without calling Commit rolls its transaction back.
        using (EUnitOfWorkScope.Begin())
        {
            rolledBack = Resource.Enlist();
        }

        using (var scope = EUnitOfWorkScope.Begin())
        {
            committedAsync = Resource.Enlist();
            await scope.CommitAsync();
        }

        Assert.Equal("committed", committed.Outcome);
        Assert.Equal("rolled back", rolledBack.Outcome);
        Assert.Equal("committed", committedAsync.Outcome);
        // Once every scope is disposed, neither a unit of work nor an ambient transaction is left
        // behind.
        Assert.Null(Current);
        Assert.Null(Transaction.Current);
    }

    [Fact]
    public void A_second_Commit_or_one_after_Dispose_throws()
    {
        var scope = EUnitOfWorkScope.Begin();
        scope.Commit();

        // A scope can be committed only once. After Dispose, even Rollback throws.
        Assert.Throws<EException>(() => scope.Commit());
        scope.Dispose();
        Assert.Throws<EException>(() => scope.Rollback());
    }

    [Fact]
    public void An_inner_scope_links_to_the_outer_one_and_hands_back_to_it()
    {
        Resource outerResource, innerResource;
        using (var outer = EUnitOfWorkScope.Begin())
        {
            using (var inner = EUnitOfWorkScope.Begin())
            {
                innerResource = Resource.Enlist();
                Assert.Equal(inner.UnitOfWorkId, Current.Id);
                Assert.Equal(outer.UnitOfWorkId, Current.Outer.Id);
                // The inner resource ends up committed while the outer one rolls back, so the
                // inner scope completes its own transaction rather than joining the outer one.
                inner.Commit();
            }

            Assert.Equal(outer.UnitOfWorkId, Current.Id);
            outerResource = Resource.Enlist();
        }

        Assert.Equal("committed", innerResource.Outcome);
        Assert.Equal("rolled back", outerResource.Outcome);
    }

    [Fact]
    public async Task ExecuteAsync_reruns_transient_failures_and_commits_the_try_that_succeeds()
    {
        var resources = new List<Resource>();
        var retries = new List<int>();
        // A zero delay keeps the test fast. OnRetry receives the number of each attempt that
        // failed.
        var options = new EUnitOfWorkRetryOptions { InitialDelay = TimeSpan.Zero, OnRetry = c => retries.Add(c.FailedAttempt) };

        var result = await EUnitOfWorkScope.ExecuteAsync(_ =>
        {
            resources.Add(Resource.Enlist());
            // Attempt 1 throws SerializationFailure. Attempt 2 throws a wrapper whose inner
            // exception is a TimeoutException, which is expected to count as transient too.
            // Attempt 3 returns 42. Each attempt enlists in a new transaction, so the outcomes are
            // rolled back, rolled back, committed.
            return resources.Count switch
            {
                1 => throw new SerializationFailure(),
                2 => throw new InvalidOperationException("wrapped", new TimeoutException()),
                _ => Task.FromResult(42)
            };
        }, options);

        Assert.Equal(42, result);
        // OnRetry fires once per failed attempt and not for the attempt that succeeds.
        Assert.Equal(new[] { 1, 2 }, retries);
        Assert.Equal(new[] { "rolled back", "rolled back", "committed" }, resources.Select(r => r.Outcome));
    }

    [Fact]
    public async Task ExecuteAsync_does_not_rerun_a_plain_failure()
    {
        var runs = 0;

        await Assert.ThrowsAsync<InvalidOperationException>(() => EUnitOfWorkScope.ExecuteAsync(_ =>
        {
            runs++;
            throw new InvalidOperationException("bug");
        }, new EUnitOfWorkRetryOptions { InitialDelay = TimeSpan.Zero }));

        // A single run shows the exception was passed straight through without a retry.
        Assert.Equal(1, runs);
    }

    [Fact]
    public void A_repository_write_outside_a_unit_of_work_is_warned_about()
    {
        var repository = IocManager.Instance.Resolve<PersonRepository>();
        var logger = new ListLogger();
        repository.Logger = logger;

        using (var scope = EUnitOfWorkScope.Begin())
        {
            repository.Save(new Person { Id = 1 });
            scope.Commit();
        }

        Assert.Empty(logger.Warnings);
        // Outside any scope, Save still runs but logs exactly one warning naming the repository
        // method.
        repository.Save(new Person { Id = 2 });
        Assert.Contains("PersonRepository.Save 当前不在任何工作单元内", Assert.Single(logger.Warnings));
    }
}
