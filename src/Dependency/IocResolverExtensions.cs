namespace BribeVik.Framework.Dependency;

/// <summary>
/// IIocResolver 扩展
/// </summary>
public static class IocResolverExtensions
{
    /// <summary>
    /// 解析 <typeparamref name="T"/> 并包装为可释放对象：释放包装即把对象交还容器。
    /// </summary>
    public static IDisposableDependencyObjectWrapper<T> ResolveAsDisposable<T>(this IIocResolver iocResolver)
    {
        return new DisposableDependencyObjectWrapper<T>(iocResolver, iocResolver.Resolve<T>());
    }

    /// <summary>
    /// 解析 <paramref name="type"/> 并包装为可释放对象：释放包装即把对象交还容器。
    /// </summary>
    public static IDisposableDependencyObjectWrapper ResolveAsDisposable(this IIocResolver iocResolver, Type type)
    {
        return new DisposableDependencyObjectWrapper(iocResolver, iocResolver.Resolve(type));
    }
}
