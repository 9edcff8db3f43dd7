using Castle.Core;
using Castle.DynamicProxy;
using Microsoft.Extensions.Primitives;

namespace BribeVik.Framework.Authorization
{
    /// <summary>
    ///  授权鉴别
    /// 标记需要授权才能调用的类或方法。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class EAuthorizeAttribute : Attribute, IEAuthorizeAttribute
    {

    }

    /// <summary>
    /// 授权排除鉴别
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class EAllowAnonymousAttribute : Attribute, IEAllowAnonymousAttribute
    {

    }
}
