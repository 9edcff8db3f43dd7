/*
 * Returns the logged-in caller's account and browser. Because Me carries [EAuthorize], the
 * container wraps this service in the authorization interceptor, which checks the login token
 * before the body runs.
 */
using BribeVik.Framework.Application.Services;
using BribeVik.Framework.Authorization;

namespace BribeVik.Framework.Example;

/// <summary>当前登录用户</summary>
public record MeDto(string Account, string Browser);

/// <summary>
/// 示例应用服务
/// </summary>
public interface IMeAppService : IAppService
{
    /// <summary>当前登录用户</summary>
    MeDto Me();
}

/// <summary>
/// 示例应用服务：方法标注 [EAuthorize]，未登录的调用被拦截器拒绝。
/// </summary>
public class MeAppService : AppService, IMeAppService
{
    /// <inheritdoc />
    [EAuthorize]
    public MeDto Me()
    {
        Logger.Info("读取当前登录用户");
        return new MeDto(EClaimsPrinciple.User.User.Account, EClaimsPrinciple.GetBrowser());
    }
}
