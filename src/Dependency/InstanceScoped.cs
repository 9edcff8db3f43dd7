namespace BribeVik.Framework.Dependency;

/// <summary>
/// 按作用域解析服务的静态访问器。
/// <para>与 <see cref="Instance{T}"/> 一致，但当前异步上下文已开启作用域
/// （见 <see cref="EAmbientIocScope.Begin()"/>）时，会从该作用域解析实例，
/// 因此内部以 <see cref="LifeStyle.Scoped"/> 瞬态存放的请求级组件（如业务上下文）
/// 能在无 ASP.NET Core 请求作用域的上下文（如工作单元、AfterCommit 事件处理器）中被解析。
/// 作用域内的多次访问共享同一实例。</para>
/// </summary>
public static class InstanceScoped<T>
{
    /// <summary>
    /// 按当前环境解析的实例：作用域上下文下为作用域实例，否则为主容器实例。
    /// </summary>
    public static T Value
    {
        get
        {
            var scope = EAmbientIocScope.Current;
            // Outside an ambient scope this falls back to Instance<T>.Value, which is cached per
            // resolver generation. Every such caller therefore shares one instance.
            return scope is not null ? scope.Resolve<T>() : Instance<T>.Value;
        }
    }
}
