/*
 * Owns the process-wide Windsor container and fills it by convention. The constructor registers
 * core services and this framework's assembly, and hosts add their own assemblies. Components
 * whose class or public methods carry [EAuthorize] get the authorization interceptor through its
 * async-determination wrapper. ResetCurrentResolver swaps Instance and bumps a generation counter
 * that cached readers compare against.
 */
using System.Reflection;
using BribeVik.Framework.Authorization;
using BribeVik.Framework.Background;
using BribeVik.Framework.Configuration.Startup;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Microsoft.AspNetCore.Http;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// IoC 管理器：持有 Windsor 容器，并按约定注册程序集中的组件。
/// </summary>
public class IocManager : IIocResolver
{
    /// <summary>
    /// Replaced only by ResetCurrentResolver and read with Volatile, so other threads see the new
    /// manager.
    /// </summary>
    private static IocManager _current = new IocManager();
    private static int _generation;

    /// <summary>当前管理器</summary>
    public static IocManager Instance => Volatile.Read(ref _current);

    /// <summary>当前解析器（即 <see cref="Instance"/>）</summary>
    public static IIocResolver CurrentResolver => Instance;

    /// <summary>解析器代际：每次 <see cref="ResetCurrentResolver"/> 加一，Instance&lt;T&gt; 据此丢弃缓存。</summary>
    public static int ResolverGeneration => Volatile.Read(ref _generation);

    /// <summary>
    /// 用新容器重建当前管理器（测试场景使用）。
    /// </summary>
    public static void ResetCurrentResolver()
    {
        // The new manager is published before the counter is bumped, so a reader that sees the new
        // generation and then reads Instance gets the new container.
        Volatile.Write(ref _current, new IocManager());
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// 构造函数：注册自身、IHttpContextAccessor、启动配置、授权拦截器与本程序集的约定组件。
    /// </summary>
    public IocManager()
    {
        IocContainer = new WindsorContainer();
        // Registering the manager as IIocResolver lets components receive it by injection. Both
        // interceptor types are registered because Windsor resolves interceptors like any other
        // component.
        IocContainer.Register(
            Component.For<IIocResolver, IocManager>().Instance(this),
            Component.For<IHttpContextAccessor>().ImplementedBy<HttpContextAccessor>().LifestyleSingleton(),
            Component.For<IEStartupConfiguration>().ImplementedBy<EStartupConfiguration>().LifestyleSingleton(),
            Component.For<EAuthorizationInterceptor>().LifestyleTransient(),
            Component.For<EAsyncDeterminationInterceptor<EAuthorizationInterceptor>>().LifestyleTransient());
        // Runs after the core registrations, so a convention component whose name is already taken
        // is skipped rather than registered twice.
        RegisterAssemblyByConvention(typeof(IocManager).Assembly);
    }

    /// <inheritdoc />
    public IWindsorContainer IocContainer { get; }

    /// <summary>
    /// 按约定注册：实现 ITransientDependency 的公共类以自身及全部接口注册为瞬态组件，每个 [Ioc] 名称一个组件；
    /// 类或方法标注了 [EAuthorize] 的组件挂授权拦截器；
    /// 实现 IBackgroundJob&lt;T&gt; 的公共顶层类以该接口注册为瞬态组件。已注册的名称跳过。
    /// </summary>
    public void RegisterAssemblyByConvention(Assembly assembly)
    {
        // Only concrete classes are considered. GetTypes throws if any type in the assembly fails
        // to load.
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
        {
            // IsVisible also admits public nested classes, while the job branch below uses
            // IsPublic and takes only top-level public classes. A dependency class is never
            // checked for job interfaces.
            if (type.IsVisible && typeof(ITransientDependency).IsAssignableFrom(type))
            {
                // Uses the class plus every interface it has, including inherited ones. For
                // example, MeAppService registers under itself, IMeAppService, IAppService and the
                // rest.
                var services = new[] { type }.Concat(type.GetInterfaces()).ToArray();
                // With no [Ioc], the full type name is the only name. Each [Ioc] name adds a
                // separate component offering the same services.
                foreach (var name in type.GetCustomAttributes<IocAttribute>().Select(a => a.Name).DefaultIfEmpty(type.FullName))
                {
                    var registration = Component.For(services).ImplementedBy(type).Named(name).LifestyleTransient();
                    Register(EAuthorizationInterceptor.IsAuthorizationRequired(type)
                        ? registration.Interceptors<EAsyncDeterminationInterceptor<EAuthorizationInterceptor>>()
                        : registration);
                }
            }
            else if (type.IsPublic)
            {
                // A class implementing several IBackgroundJob<T> is registered once under all of
                // them, and it resolves only through those interfaces, not through the class
                // itself.
                var jobs = type.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IBackgroundJob<>)).ToArray();
                if (jobs.Length > 0)
                {
                    Register(Component.For(jobs).ImplementedBy(type).Named(type.FullName).LifestyleTransient());
                }
            }
        }
    }

    private void Register(ComponentRegistration<object> registration)
    {
        // Windsor throws on a duplicate name, so this check keeps the first registration and makes
        // registering the same assembly twice harmless.
        if (!IocContainer.Kernel.HasComponent(registration.Name))
        {
            IocContainer.Register(registration);
        }
    }

    /// <inheritdoc />
    public T Resolve<T>()
    {
        return IocContainer.Resolve<T>();
    }

    /// <inheritdoc />
    public object Resolve(Type type)
    {
        return IocContainer.Resolve(type);
    }

    /// <inheritdoc />
    public T Resolve<T>(string name)
    {
        return IocContainer.Resolve<T>(name);
    }

    /// <inheritdoc />
    public T[] ResolveAll<T>()
    {
        return IocContainer.ResolveAll<T>();
    }

    /// <inheritdoc />
    public void Release(object obj)
    {
        IocContainer.Release(obj);
    }

    /// <inheritdoc />
    public bool IsRegistered(Type type)
    {
        // True when any component offers this service type.
        return IocContainer.Kernel.HasComponent(type);
    }

    /// <inheritdoc />
    public IScopedIocResolver CreateScope()
    {
        // Each scope keeps its own cache, and disposing it releases the cached instances back to
        // this container.
        return new ScopedIocResolver(this);
    }
}
