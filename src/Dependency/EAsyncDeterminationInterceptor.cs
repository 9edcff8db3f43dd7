using Castle.DynamicProxy;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// 异步方法拦截器的包装实现：将 <see cref="IAsyncInterceptor"/>（异步拦截器）
/// 适配为 Castle 动态代理可用的拦截器。
/// </summary>
public class EAsyncDeterminationInterceptor<TInterceptor> : AsyncDeterminationInterceptor
    where TInterceptor : IAsyncInterceptor
{
    /// <summary>
    /// The interceptor type is a generic argument, so the container can resolve TInterceptor and
    /// wrap it for dynamic proxies.
    /// </summary>
    public EAsyncDeterminationInterceptor(TInterceptor asyncInterceptor) : base(asyncInterceptor)
    {
    }
}
