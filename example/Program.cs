/*
 * Hosts a minimal web app that issues a token at /login and returns the current user at /me
 * through the framework container. The framework registers this assembly before the web builder
 * exists. EConfig is pointed at the host configuration after Build, so framework settings are read
 * from the host's own sources.
 */
using BribeVik.Framework.Authorization;
using BribeVik.Framework.Authorization.Jwt;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Example;
using Castle.Core.Logging;
using Castle.Facilities.Logging;

// 宿主的部分：框架日志写到控制台，按约定注册本程序集，让框架读宿主的配置与当前请求
IocManager.Instance.IocContainer.AddFacility<LoggingFacility>(f => f.LogUsing<ConsoleFactory>());
IocManager.Instance.RegisterAssemblyByConvention(typeof(Program).Assembly);

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
var app = builder.Build();
EConfig.Configuration = app.Configuration;

// Any non-blank account is accepted, and it becomes both the account and the user name inside the
// token.
app.MapPost("/login", (LoginRequest request) => string.IsNullOrWhiteSpace(request?.Account)
    ? Results.BadRequest("account is required")
    : Results.Ok(new { token = JwtHelper.GeneratedToken(new ETokenInfo { User = new EUser { Account = request.Account, UserName = request.Account } }) }));

app.MapGet("/me", () =>
{
    try
    {
        return Results.Ok(IocManager.Instance.Resolve<IMeAppService>().Me());
    }
    catch (EAuthException e)
    {
        // An authorization failure thrown by the interceptor becomes a 401 with its message
        // instead of a server error.
        return Results.Json(new { error = e.Message }, statusCode: StatusCodes.Status401Unauthorized);
    }
});

app.Run();

/// <summary>登录请求</summary>
public record LoginRequest(string Account);

/// <summary>程序入口（供测试宿主引用）</summary>
public partial class Program;
