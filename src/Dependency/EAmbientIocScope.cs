/*
 * Keeps the ambient IoC scope in an AsyncLocal, so the scope flows with the async context. Begin
 * installs a scope and returns a handle; disposing the handle puts back the scope that was current
 * before and disposes the installed one. Nested Begin calls unwind like a stack when their handles
 * are disposed in reverse order.
 */
using System;
using System.Threading;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// 当前（异步上下文）环境的 IoC 解析作用域。
/// <para>在某个异步流程中调用 <see cref="Begin()"/> 后，该异步上下文内的
/// <c>InstanceScoped&lt;T&gt;.Value</c> 会解析到此作用域：作用域瞬态会被共享，
/// 直到返回的句柄被释放。无论解析发生在同一线程（如工作单元内）还是之后的
/// 异步延续上下文（如 AfterCommit 事件处理器），都会一致地解析到同一作用域。</para>
/// </summary>
public static class EAmbientIocScope
{
    private static readonly AsyncLocal<IScopedIocResolver> CurrentScope = new();

    /// <summary>是否处于某个作用域上下文中。</summary>
    public static bool IsActive => CurrentScope.Value is not null;

    /// <summary>当前环境作用域（无则返回 null）。</summary>
    public static IScopedIocResolver Current => CurrentScope.Value;

    /// <summary>开启一个新作用域并将其设为环境作用域；释放返回的句柄时恢复并释放该作用域。</summary>
    public static IDisposable Begin()
    {
        return Begin(IocManager.CurrentResolver.CreateScope());
    }

    /// <summary>使用给定作用域作为环境作用域；释放返回的句柄时恢复先前的作用域并释放该作用域。</summary>
    public static IDisposable Begin(IScopedIocResolver scope)
    {
        Check.NotNull(scope, nameof(scope));

        // The previous value is captured before it is replaced so the handle can restore it later;
        // it is null when no scope was active.
        var previous = CurrentScope.Value;
        CurrentScope.Value = scope;

        return new ScopeHandle(scope, previous);
    }

    private sealed class ScopeHandle : IDisposable
    {
        private readonly IScopedIocResolver _scope;
        private readonly IScopedIocResolver _previous;
        private bool _disposed;

        public ScopeHandle(IScopedIocResolver scope, IScopedIocResolver previous)
        {
            _scope = scope;
            _previous = previous;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the previous scope is restored once and the scope
            // is disposed once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CurrentScope.Value = _previous;
            _scope.Dispose();
        }
    }
}
