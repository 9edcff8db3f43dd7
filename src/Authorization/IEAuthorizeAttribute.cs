namespace BribeVik.Framework.Authorization
{
    /// <summary>
    /// 授权鉴别标记
    /// </summary>
    public interface IEAuthorizeAttribute
    {
    }

    /// <summary>
    /// 授权排除鉴别标记
    /// </summary>
    public interface IEAllowAnonymousAttribute
    {
    }
}
