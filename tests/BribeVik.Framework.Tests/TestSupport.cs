using System.Net;
using System.Net.Sockets;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

// The tests share EConfig.Configuration, the container and the ambient HttpContext, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeVik.Framework.Tests;

internal static class TestSupport
{
    public const string JwtKey = "test-signing-key-0123456789abcdef";

    /// <summary>Replaces the configuration with exactly these items.</summary>
    public static void UseSettings(params (string Key, string Value)[] items)
    {
        EConfig.Configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(items.Select(i => new KeyValuePair<string, string>(i.Key, i.Value)))
            .Build();
    }

    /// <summary>A fresh container holding the framework and this test assembly by convention.</summary>
    public static void ResetContainer()
    {
        IocManager.ResetCurrentResolver();
        IocManager.Instance.RegisterAssemblyByConvention(typeof(TestSupport).Assembly);
    }

    /// <summary>Makes a request with these headers the current one.</summary>
    public static void UseRequest(params (string Name, string Value)[] headers)
    {
        var context = new DefaultHttpContext();
        foreach (var (name, value) in headers)
        {
            context.Request.Headers[name] = value;
        }

        new HttpContextAccessor().HttpContext = context;
    }

    public static void NoRequest() => new HttpContextAccessor().HttpContext = null;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
