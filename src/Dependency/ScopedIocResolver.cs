/*
 * Wraps a parent resolver for one scope of use. Each distinct type, or type and name, is resolved
 * once and then reused. Everything resolved through the scope, including ResolveAll results, is
 * released to the parent on Dispose. One lock on _instances guards both the cache and the release
 * list.
 */
using Castle.Windsor;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// 作用域解析器：按类型与名称缓存解析出的实例，释放时逐个交还给父解析器。
/// </summary>
internal sealed class ScopedIocResolver : IScopedIocResolver
{
    private readonly IIocResolver _parent;
    /// <summary>
    /// The key is the type's full name, or the full name plus "#" and the name for named resolves;
    /// for example, Resolve&lt;IFoo&gt;("a") caches under "NS.IFoo#a".
    /// </summary>
    private readonly Dictionary<string, object> _instances = new Dictionary<string, object>();
    /// <summary>
    /// Holds every instance to release at Dispose. ResolveAll results are added here without
    /// caching, so each ResolveAll call adds fresh entries.
    /// </summary>
    private readonly List<object> _resolved = new List<object>();

    public ScopedIocResolver(IIocResolver parent)
    {
        _parent = parent;
    }

    public IWindsorContainer IocContainer => _parent.IocContainer;

    public T Resolve<T>()
    {
        return GetOrResolve(typeof(T).FullName, () => _parent.Resolve<T>());
    }

    public object Resolve(Type type)
    {
        return GetOrResolve(type.FullName, () => _parent.Resolve(type));
    }

    public T Resolve<T>(string name)
    {
        return GetOrResolve(typeof(T).FullName + "#" + name, () => _parent.Resolve<T>(name));
    }

    public T[] ResolveAll<T>()
    {
        var all = _parent.ResolveAll<T>();
        lock (_instances)
        {
            _resolved.AddRange(all.Cast<object>());
        }

        return all;
    }

    public void Release(object obj)
    {
        _parent.Release(obj);
    }

    public bool IsRegistered(Type type)
    {
        return _parent.IsRegistered(type);
    }

    public IScopedIocResolver CreateScope()
    {
        // The child wraps the parent directly, shares nothing with this scope's cache, and must be
        // disposed on its own.
        return new ScopedIocResolver(_parent);
    }

    public void Dispose()
    {
        lock (_instances)
        {
            foreach (var obj in _resolved)
            {
                _parent.Release(obj);
            }

            _resolved.Clear();
            // Clearing both means a resolve after Dispose starts fresh instead of returning
            // released instances.
            _instances.Clear();
        }
    }

    private T GetOrResolve<T>(string key, Func<T> resolve)
    {
        lock (_instances)
        {
            if (!_instances.TryGetValue(key, out var instance))
            {
                // The parent is called inside the lock, so concurrent first resolves of one key
                // create a single instance. A resolve that throws caches nothing.
                instance = resolve();
                _instances[key] = instance;
                _resolved.Add(instance);
            }

            return (T)instance;
        }
    }
}
