/*
 * Adapts Castle's IAsyncInterceptor to an abstract base. Each asynchronous hook stores the Task
 * returned by the subclass's InternalInterceptAsynchronous overload as the invocation's return
 * value, which is what the proxied caller then receives.
 */
using System.Threading.Tasks;
using Castle.DynamicProxy;

namespace BribeVik.Framework.Dependency;

public abstract class EInterceptorBase : IAsyncInterceptor
{
    public abstract void InterceptSynchronous(IInvocation invocation);

    public virtual void InterceptAsynchronous(IInvocation invocation)
    {
        invocation.ReturnValue = InternalInterceptAsynchronous(invocation);
    }

    public virtual void InterceptAsynchronous<TResult>(IInvocation invocation)
    {
        invocation.ReturnValue = InternalInterceptAsynchronous<TResult>(invocation);
    }

    protected abstract Task InternalInterceptAsynchronous(IInvocation invocation);

    protected abstract Task<TResult> InternalInterceptAsynchronous<TResult>(IInvocation invocation);
}
