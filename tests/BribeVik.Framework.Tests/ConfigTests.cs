/*
 * Tests for the configuration layer. Each test first swaps in an in-memory configuration through
 * TestSupport.UseSettings, then reads values through EAppSetting's typed properties,
 * EConfig.GetAppSetting, or the connection string resolver taken from the container. That
 * configuration and the container are shared static state, so tests that resolve services call
 * ResetContainer before UseSettings. The catalogue summary test loads a separate copy of the
 * assembly so that its static state has not been touched.
 */
using System.Runtime.Loader;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Domain.Uow;

namespace BribeVik.Framework.Tests;

public class ConfigTests
{
    private enum Mode { Off, On }

    [Fact]
    public void EAppSetting_reads_configured_values_and_falls_back_to_defaults()
    {
        // MaxRetries gets text that cannot convert to a number, so the read below is expected to
        // fall back to 3 rather than throw.
        TestSupport.UseSettings(("Proxy:TimeoutMs", "5000"), ("Proxy:MaxRetries", "many"), ("Swagger:Open", "true"));

        Assert.Equal(5000, EAppSetting.Proxy.TimeoutMs);
        Assert.True(EAppSetting.Swagger.Open);
        Assert.Equal(3, EAppSetting.Proxy.MaxRetries);           // not convertible
        Assert.Equal("BribeVik.Token", EAppSetting.Authorization_AuthName); // unset
        // An unset item that has no default reads as null.
        Assert.Null(EAppSetting.Redis.ConnectTimeoutMs);
    }

    [Fact]
    public void GetAppSetting_converts_nullable_and_enum_values_and_keeps_default_for_blank()
    {
        // C holds only spaces, which counts as blank, so the supplied default is kept.
        TestSupport.UseSettings(("A", "42"), ("B", "on"), ("C", "  "));

        Assert.Equal(42, EConfig.GetAppSetting<int?>("A", null));
        // The text is lower case, yet it still maps to Mode.On.
        Assert.Equal(Mode.On, EConfig.GetAppSetting("B", Mode.Off));
        Assert.Equal("x", EConfig.GetAppSetting("C", "x"));
        Assert.Null(EConfig.GetRaw("D"));
    }

    [Fact]
    public void Describe_masks_secret_items()
    {
        TestSupport.UseSettings(("Authorization:JwtKey", "very-secret-value"), ("Proxy:TimeoutMs", "7000"));

        // Describe tags each catalogue item as explicit or default and lists unset items too;
        // secret items show a mask and whether they are configured, never their value.
        var text = EAppSetting.Describe();

        Assert.DoesNotContain("very-secret-value", text);
        Assert.Contains("[显式] Authorization:JwtKey = ******（已配置）", text);
        Assert.Contains("[显式] Proxy:TimeoutMs = 7000", text);
        Assert.Contains("[默认] Email:Smtp:Password = ******（未配置）", text);
    }

    [Fact]
    public void Summarize_counts_the_whole_catalogue_before_any_setting_is_read()
    {
        // A fresh copy of the framework, whose EAppSetting nothing has touched yet
        var context = new AssemblyLoadContext("fresh", isCollectible: true);
        // Loading the assembly by path into a new context gives a second EAppSetting type whose
        // static initialisation has not run, so Summarize sees the catalogue before any property
        // has been read.
        var fresh = context.LoadFromAssemblyPath(typeof(EAppSetting).Assembly.Location).GetType(typeof(EAppSetting).FullName);

        var summary = (string)fresh.GetMethod(nameof(EAppSetting.Summarize)).Invoke(null, null);
        context.Unload();

        // The count comes from the already-loaded copy, so both copies must build the same
        // catalogue.
        Assert.StartsWith($"框架配置项共 {EAppSetting.All.Count} 项", summary);
    }

    /// <summary>
    /// When only a DbContextType is passed, the resolver takes the name from this attribute.
    /// </summary>
    [EConnectionStringName("Orders")]
    private class OrdersDbContext
    {
    }

    [Fact]
    public void Connection_strings_resolve_by_name_attribute_fallback_and_first_entry()
    {
        TestSupport.ResetContainer();
        TestSupport.UseSettings(("ConnectionStrings:Main", "main-cs"), ("ConnectionStrings:Orders", "orders-cs"), ("Legacy", "legacy-cs"));
        var resolver = IocManager.Instance.Resolve<IConnectionStringResolver>();

        Assert.IsType<DefaultConnectionStringResolver>(resolver);
        // Traced: Main is found under ConnectionStrings, Orders comes from the attribute on the
        // context type, and Legacy is found as a plain top-level key. With no argument the
        // resolver falls back to the first ConnectionStrings entry, and an unknown name yields an
        // empty string.
        Assert.Equal("main-cs", resolver.GetNameOrConnectionString(new ConnectionStringResolveArgs { [DefaultConnectionStringResolver.ConnectionStringNameArgument] = "Main" }));
        Assert.Equal("orders-cs", resolver.GetNameOrConnectionString(new ConnectionStringResolveArgs { ["DbContextType"] = typeof(OrdersDbContext) }));
        Assert.Equal("legacy-cs", resolver.GetNameOrConnectionString(new ConnectionStringResolveArgs { [DefaultConnectionStringResolver.ConnectionStringNameArgument] = "Legacy" }));
        Assert.Equal("main-cs", resolver.GetNameOrConnectionString(new ConnectionStringResolveArgs()));
        Assert.Equal(string.Empty, resolver.GetNameOrConnectionString(new ConnectionStringResolveArgs { [DefaultConnectionStringResolver.ConnectionStringNameArgument] = "Missing" }));
        // ToString reports the key that was found and a configured flag, not the connection string
        // itself.
        Assert.Equal("ConnectionStrings:Main（已配置）", EConfig.ResolveConnectionString("Main").ToString());
    }

    [Fact]
    public void Connection_string_is_empty_when_nothing_is_configured()
    {
        TestSupport.ResetContainer();
        // With an empty configuration there is neither a named entry nor a first entry, so the
        // resolver returns an empty string.
        TestSupport.UseSettings();

        var resolver = IocManager.Instance.Resolve<IConnectionStringResolver>();

        Assert.Equal(string.Empty, resolver.GetNameOrConnectionString(new ConnectionStringResolveArgs()));
    }
}
