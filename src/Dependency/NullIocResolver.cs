/*
 * Acts as a resolver that has no container. Single resolves throw EException naming the requested
 * type, while ResolveAll, IsRegistered and Release return empty, false or nothing. Callers that
 * check first therefore never throw.
 */
using Castle.Windsor;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// 空解析器：什么也解析不到。
/// </summary>
public sealed class NullIocResolver : IIocResolver
{
    /// <summary>唯一实例</summary>
    public static NullIocResolver Instance { get; } = new NullIocResolver();

    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private NullIocResolver()
    {
    }

    /// <inheritdoc />
    public IWindsorContainer IocContainer => null;

    /// <inheritdoc />
    public T Resolve<T>()
    {
        throw new EException($"没有 IoC 容器，无法解析 {typeof(T).FullName}。");
    }

    /// <inheritdoc />
    public object Resolve(Type type)
    {
        throw new EException($"没有 IoC 容器，无法解析 {type.FullName}。");
    }

    /// <inheritdoc />
    public T Resolve<T>(string name)
    {
        throw new EException($"没有 IoC 容器，无法解析 {typeof(T).FullName}（{name}）。");
    }

    /// <inheritdoc />
    public T[] ResolveAll<T>()
    {
        return Array.Empty<T>();
    }

    /// <inheritdoc />
    public void Release(object obj)
    {
    }

    /// <inheritdoc />
    public bool IsRegistered(Type type)
    {
        return false;
    }

    /// <inheritdoc />
    public IScopedIocResolver CreateScope()
    {
        // A scope over this resolver behaves the same way: its resolves throw, and its Dispose has
        // nothing to release.
        return new ScopedIocResolver(this);
    }
}
