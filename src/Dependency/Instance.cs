using System;
using System.Linq;
using System.Threading;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// 静态服务类，让类可访问应用程序引导程序的主容器。
/// 我们不建议被类库所使用。这应该仅仅被应用程序级别的类所使用。
/// </summary>
/// <typeparam name="T">类的类型</typeparam>
public static class Instance<T>
{
    private static Lazy<T> _lazyInstance;
    /// <summary>
    /// Starts at -1, and _lazyInstance starts null, so the first access always builds a Lazy.
    /// </summary>
    private static int _lazyGeneration = -1;
    private static readonly object SyncRoot = new();
       
    /// <summary>
    /// 通过实例反查IOC中对象
    /// </summary>
    public static T Value
    {
        get { return CurrentLazy.Value; }
    }

    /// <summary>
    /// 获取或创建当前解析器代际下的延迟实例。
    /// <para>仅当解析器代际变化（如 <see cref="IocManager.ResetCurrentResolver"/> 在测试场景重建容器）时才重建，
    /// 避免在生产热路径上每次访问都无条件替换 <see cref="_lazyInstance"/> 导致缓存失效、每次都重新解析。</para>
    /// </summary>
    private static Lazy<T> CurrentLazy
    {
        get
        {
            var generation = IocManager.ResolverGeneration;
            // Lock-free fast path that reuses the Lazy already built for the current resolver
            // generation.
            var current = Volatile.Read(ref _lazyInstance);
            if (current != null && Volatile.Read(ref _lazyGeneration) == generation)
            {
                return current;
            }

            lock (SyncRoot)
            {
                // Checked again under the lock, because another thread may have rebuilt the Lazy
                // between the fast check and here.
                if (_lazyInstance == null || _lazyGeneration != generation)
                {
                    // A default Lazy resolves once even under concurrent first access. If Resolve
                    // throws, the exception is cached and rethrown until the generation changes.
                    _lazyInstance = new Lazy<T>(() => IocManager.CurrentResolver.Resolve<T>());
                    _lazyGeneration = generation;
                }

                return _lazyInstance;
            }
        }
    }
    
    /// <summary>
    /// 解析指定名称的 <typeparamref name="T"/> 实例。
    /// </summary>
    /// <param name="name">Instance name.</param>
    public static T Get(string name)
    {
        // Nothing is cached, so each call resolves again.
        return IocManager.CurrentResolver.Resolve<T>(name);
    }

    /// <summary>
    /// 解析所有可赋值给 <typeparamref name="T"/> 的服务实例（不限定名称）。
    /// </summary>
    /// <returns>The array.</returns>
    public static T[] All()
    {
        return IocManager.CurrentResolver.ResolveAll<T>();
    }

    /// <summary>
    /// 解析所有名称匹配 <paramref name="name"/> 且可赋值给 <typeparamref name="T"/> 的服务实例。
    /// </summary>
    /// <param name="name">服务配置阶段注册的名称。</param>
    public static T[] All(string name)
    {
        var kernel = IocManager.CurrentResolver.IocContainer.Kernel;
        // Names match case-insensitively, and each matching handler is resolved by its component
        // name. Returns an empty array when nothing matches.
        return kernel.GetAssignableHandlers(typeof(T)).Where(h => string.Equals(h.ComponentModel.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(handler => ((T)kernel.Resolve(handler.ComponentModel.Name, typeof(T)))).ToArray();
    }
}
