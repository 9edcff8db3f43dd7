/*
 * Tests for method interception on app services resolved from the container. Calls through
 * IAccountAppService to EAuthorize methods need a valid token from the current request, which
 * TestSupport.UseRequest supplies, signed with the JwtKey setting. Runs counts how many method
 * bodies actually executed. The constructor resets the container, settings and counter, and xUnit
 * builds a new instance for every test.
 */
using BribeVik.Framework.Application.Services;
using BribeVik.Framework.Authorization;
using BribeVik.Framework.Authorization.Jwt;
using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Tests;

public interface IAccountAppService : IAppService
{
    string Whoami();

    string Ping();

    Task<string> WhoamiAsync();
}

public class AccountAppService : AppService, IAccountAppService
{
    /// <summary>
    /// This is a static counter, reset in the test constructor, so a blocked call can be told apart
    /// from one whose body ran and threw.
    /// </summary>
    public static int Runs;

    [EAuthorize]
    public string Whoami()
    {
        Runs++;
        return EClaimsPrinciple.User.User.Account;
    }

    [EAllowAnonymous]
    public string Ping()
    {
        Runs++;
        return "pong";
    }

    [EAuthorize]
    public async Task<string> WhoamiAsync()
    {
        // Yield forces a real asynchronous continuation, so the interceptor is checked on an
        // awaited Task and not only on synchronous results.
        await Task.Yield();
        return Whoami();
    }
}

public sealed class DisposableWorker : ITransientDependency, IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;
}

public class InterceptionTests
{
    public InterceptionTests()
    {
        TestSupport.ResetContainer();
        TestSupport.UseSettings(("Authorization:JwtKey", TestSupport.JwtKey));
        AccountAppService.Runs = 0;
    }

    [Fact]
    public async Task An_EAuthorize_method_called_through_its_interface_needs_a_valid_token()
    {
        var service = IocManager.Instance.Resolve<IAccountAppService>();
        TestSupport.UseRequest();

        // Without a token header, both the sync and async calls throw before their bodies run, so
        // Runs stays 0 while the anonymous Ping still runs.
        Assert.Throws<EAuthException>(() => service.Whoami());
        await Assert.ThrowsAsync<EAuthException>(() => service.WhoamiAsync());
        Assert.Equal(0, AccountAppService.Runs);
        Assert.Equal("pong", service.Ping());

        TestSupport.UseRequest(("BribeVik.Token", JwtHelper.GeneratedToken(new ETokenInfo { User = new EUser { Account = "bob" } })));
        Assert.Equal("bob", service.Whoami());
        Assert.Equal("bob", await service.WhoamiAsync());
    }

    [Fact]
    public void AllowAnonymous_setting_lets_every_call_through()
    {
        // UseSettings replaces the whole configuration, so no JwtKey is set in this test.
        TestSupport.UseSettings(("Authorization:AllowAnonymous", "true"));
        TestSupport.UseRequest();
        var service = IocManager.Instance.Resolve<IAccountAppService>();

        Assert.Throws<EAuthException>(() => service.Whoami()); // the body itself reads EClaimsPrinciple.User
        // Runs is 1 because the interceptor let the call in and only the body's own read of the
        // user threw.
        Assert.Equal(1, AccountAppService.Runs);
    }

    [Fact]
    public void ResolveAsDisposable_releases_the_component_when_disposed()
    {
        DisposableWorker worker;
        using (var wrapper = IocManager.Instance.ResolveAsDisposable<DisposableWorker>())
        {
            worker = wrapper.Object;
            Assert.False(worker.IsDisposed);
        }

        using (var wrapper = IocManager.Instance.ResolveAsDisposable(typeof(DisposableWorker)))
        {
            Assert.IsType<DisposableWorker>(wrapper.Object);
        }

        // Disposing the first wrapper disposed the transient worker it had resolved.
        Assert.True(worker.IsDisposed);
    }
}
