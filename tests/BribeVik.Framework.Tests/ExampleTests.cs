/*
 * Runs the example web app in memory through WebApplicationFactory and checks the login flow end
 * to end. An empty account is rejected, and /me refuses a caller without a token. The token
 * returned by /login, sent in the BribeVik.Token header, identifies the caller. The shared
 * resolver is reset before the app starts.
 */
using System.Net;
using System.Net.Http.Json;
using BribeVik.Framework.Dependency;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BribeVik.Framework.Tests;

public class ExampleTests
{
    private record TokenResponse(string Token);

    private record MeResponse(string Account, string Browser);

    [Fact]
    public async Task The_example_logs_in_and_answers_me_only_with_the_token()
    {
        IocManager.ResetCurrentResolver();
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();
        // The User-Agent is set once on the client, so the browser that /me reports is parsed from
        // it.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) Firefox/128.0");

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/login", new { account = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/me")).StatusCode);

        var login = await client.PostAsJsonAsync("/login", new { account = "alice" });
        var token = (await login.Content.ReadFromJsonAsync<TokenResponse>()).Token;
        // The token travels in a custom header that matches the default AuthName setting, not in
        // Authorization.
        client.DefaultRequestHeaders.Add("BribeVik.Token", token);
        var me = await client.GetFromJsonAsync<MeResponse>("/me");

        Assert.Equal("alice", me.Account);
        Assert.StartsWith("Firefox 128", me.Browser);
    }
}
