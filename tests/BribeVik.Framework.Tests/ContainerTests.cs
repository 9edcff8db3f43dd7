/*
 * Tests for the container wrappers. Instance<T> resolves from IocManager and caches the result,
 * and InstanceScoped<T> shares one object per ambient scope opened by EAmbientIocScope.Begin. Each
 * test starts with ResetContainer, which also invalidates the Instance cache.
 */
using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Tests;

public interface IGreeter
{
    string Greet();
}

/// <summary>
/// The class carries two Ioc names, and All matches names case-insensitively, as FORMAL shows.
/// </summary>
[Ioc("polite")]
[Ioc("formal")]
public class PoliteGreeter : IGreeter, ITransientDependency
{
    public string Greet() => "Good day";
}

public class ContainerTests
{
    [Fact]
    public void Instance_resolves_by_type_and_by_Ioc_name()
    {
        TestSupport.ResetContainer();

        Assert.IsType<PoliteGreeter>(Instance<IGreeter>.Value);
        Assert.Equal("Good day", Instance<IGreeter>.Get("polite").Greet());
        Assert.Single(Instance<IGreeter>.All("FORMAL"));
        Assert.Empty(Instance<IGreeter>.All("rude"));
    }

    [Fact]
    public void Instance_drops_its_cache_when_the_resolver_is_reset()
    {
        TestSupport.ResetContainer();
        var first = Instance<IGreeter>.Value;

        Assert.Same(first, Instance<IGreeter>.Value);
        TestSupport.ResetContainer();
        // The greeter is transient, so getting a new object after the reset shows that the cached
        // Value was discarded.
        Assert.NotSame(first, Instance<IGreeter>.Value);
    }

    [Fact]
    public void InstanceScoped_shares_one_instance_inside_an_ambient_scope()
    {
        TestSupport.ResetContainer();
        IGreeter inside1, inside2, other;
        using (EAmbientIocScope.Begin())
        {
            inside1 = InstanceScoped<IGreeter>.Value;
            inside2 = InstanceScoped<IGreeter>.Value;
        }

        using (EAmbientIocScope.Begin())
        {
            other = InstanceScoped<IGreeter>.Value;
        }

        Assert.Same(inside1, inside2);
        Assert.NotSame(inside1, other);
        // Outside any scope a fresh object is returned, and disposing both scopes leaves none
        // active.
        Assert.NotSame(inside1, InstanceScoped<IGreeter>.Value);
        Assert.False(EAmbientIocScope.IsActive);
    }
}
