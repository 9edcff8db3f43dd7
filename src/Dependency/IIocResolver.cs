using Castle.Windsor;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// IoC 解析器
/// </summary>
public interface IIocResolver
{
    /// <summary>底层 Windsor 容器</summary>
    IWindsorContainer IocContainer { get; }

    /// <summary>解析 <typeparamref name="T"/></summary>
    T Resolve<T>();

    /// <summary>解析 <paramref name="type"/></summary>
    object Resolve(Type type);

    /// <summary>按组件名称解析 <typeparamref name="T"/></summary>
    T Resolve<T>(string name);

    /// <summary>解析 <typeparamref name="T"/> 的全部实现</summary>
    T[] ResolveAll<T>();

    /// <summary>把解析出的对象交还容器</summary>
    void Release(object obj);

    /// <summary>类型是否已注册</summary>
    bool IsRegistered(Type type);

    /// <summary>开启一个解析作用域</summary>
    IScopedIocResolver CreateScope();
}

/// <summary>
/// 作用域解析器：同一作用域内多次解析同一类型得到同一实例，释放作用域时交还全部解析出的对象。
/// </summary>
public interface IScopedIocResolver : IIocResolver, IDisposable
{
}

/// <summary>
/// 可释放的依赖对象包装：释放包装即把对象交还容器。
/// </summary>
public interface IDisposableDependencyObjectWrapper<out T> : IDisposable
{
    /// <summary>被包装的对象</summary>
    T Object { get; }
}

/// <summary>
/// 可释放的依赖对象包装（非泛型形式）
/// </summary>
public interface IDisposableDependencyObjectWrapper : IDisposableDependencyObjectWrapper<object>
{
}
