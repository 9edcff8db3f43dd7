using BribeVik.Framework.Application.Contracts.Base;
using BribeVik.Framework.Client;

namespace BribeVik.Framework.Tests;

public class EchoRequest : EBaseRequestType
{
    public string Name { get; set; }
}

public class EchoResponse : EBaseResponseType
{
    public string Greeting { get; set; }
}

public class EchoClient : EClientBase
{
    public Task<EchoResponse> EchoAsync(string name) => ExecuteAsync<EchoRequest, EchoResponse>("echo/say", new EchoRequest { Name = name });

    public EchoResponse EchoStrict(string name) => ExecuteStrict<EchoRequest, EchoResponse>("echo/say", new EchoRequest { Name = name });

    public Task<EchoResponse> PubAsync(object argument) => ExecutePubAsync<EchoResponse>("pub/echo", argument);
}

public class ClientTests
{
    private const string Ok = "{\"returnCode\":\"200\",\"returnMsg\":\"ok\",\"greeting\":\"hi\"}";
    private const string Refused = "{\"returnCode\":\"E42\",\"returnMsg\":\"no stock\"}";

    public ClientTests()
    {
        TestSupport.ResetContainer();
        TestSupport.UseSettings(("Proxy:RetryBaseDelayMs", "0"));
        TestSupport.NoRequest();
    }

    [Fact]
    public async Task A_contract_call_posts_camelCase_json_and_reads_the_response()
    {
        using var server = new TestHttpServer(_ => (200, Ok));

        var response = await new EchoClient { BaseUrl = server.BaseUrl }.EchoAsync("Ann");

        Assert.True(response.IsSuccess);
        Assert.Equal("hi", response.Greeting);
        Assert.Equal("/echo/say", Assert.Single(server.Requests).Url.AbsolutePath);
        Assert.Equal("{\"name\":\"Ann\"}", Assert.Single(server.Bodies));
    }

    [Fact]
    public async Task A_retryable_status_is_retried_and_a_client_error_is_not()
    {
        using var flaky = new TestHttpServer(n => n < 3 ? (503, "busy") : (200, Ok));
        using var bad = new TestHttpServer(_ => (400, "bad input"));
        using var down = new TestHttpServer(_ => (502, "down"));

        Assert.Equal("hi", (await new EchoClient { BaseUrl = flaky.BaseUrl }.EchoAsync("Ann")).Greeting);
        Assert.Equal(3, flaky.Requests.Count);

        var error = await Assert.ThrowsAsync<EException>(() => new EchoClient { BaseUrl = bad.BaseUrl }.EchoAsync("Ann"));
        Assert.Contains("400", error.Message);
        Assert.Single(bad.Requests);

        error = await Assert.ThrowsAsync<EException>(() => new EchoClient { BaseUrl = down.BaseUrl }.EchoAsync("Ann"));
        Assert.Contains("已重试 3 次仍失败", error.Message);
        Assert.Equal(4, down.Requests.Count);
    }

    [Fact]
    public async Task A_business_failure_is_returned_unless_strict_or_configured_to_throw()
    {
        using var server = new TestHttpServer(_ => (200, Refused));
        var client = new EchoClient { BaseUrl = server.BaseUrl };

        var response = await client.EchoAsync("Ann");
        Assert.False(response.IsSuccess);
        Assert.Equal("E42", response.ReturnCode);

        Assert.Contains("[E42] no stock", Assert.Throws<EBizException>(() => client.EchoStrict("Ann")).Message);
        TestSupport.UseSettings(("Proxy:ThrowOnBusinessFailure", "true"));
        await Assert.ThrowsAsync<EBizException>(() => client.EchoAsync("Ann"));
    }

    [Fact]
    public async Task A_pub_call_treats_201_as_a_business_failure()
    {
        using var server = new TestHttpServer(n => n == 1 ? (200, Ok) : (201, Refused));
        var client = new EchoClient { BaseUrl = server.BaseUrl };

        Assert.Equal("hi", (await client.PubAsync(new { Id = 5 })).Greeting);
        var error = await Assert.ThrowsAsync<EBizException>(() => client.PubAsync(null));
        Assert.Contains("[E42] no stock", error.Message);
        Assert.Equal(new[] { "{\"id\":5}", "{}" }, server.Bodies);
    }

    [Fact]
    public async Task Inbound_headers_are_forwarded_less_the_excluded_ones()
    {
        using var server = new TestHttpServer(_ => (200, Ok));
        TestSupport.UseSettings(("Proxy:ForwardHeaderExcludes", "Cookie; X-Internal"));
        TestSupport.UseRequest(("BribeVik.Token", "abc"), ("X-Trace-Id", "t-1"), ("Cookie", "s=1"), ("X-Internal", "1"), ("Accept", "text/html"));

        await new EchoClient { BaseUrl = server.BaseUrl }.EchoAsync("Ann");

        var headers = Assert.Single(server.Requests).Headers;
        Assert.Equal("abc", headers["BribeVik.Token"]);
        Assert.Equal("t-1", headers["X-Trace-Id"]);
        Assert.Null(headers["Cookie"]);
        Assert.Null(headers["X-Internal"]);
        Assert.Null(headers["Accept"]);
    }
}
