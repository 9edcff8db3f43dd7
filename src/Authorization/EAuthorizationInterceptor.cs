/*
 * Checks the caller's login token before a proxied call proceeds, for targets marked with
 * [EAuthorize]. At registration, the container uses IsAuthorizationRequired to decide whether to
 * attach this interceptor. At call time, Authorize decides per method. All three paths call
 * Authorize before Proceed, so a check that throws stops the target from ever running. The async
 * paths check synchronously and then await the task returned by the proxied call.
 */
using System.Reflection;
using BribeVik.Framework.Authorization.Jwt;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using Castle.DynamicProxy;

namespace BribeVik.Framework.Authorization
{
    /// <summary>
    /// 授权拦截器：调用标注了 [EAuthorize] 的类或方法前校验当前请求的登录凭证，失败抛出 <see cref="EAuthException"/>。
    /// </summary>
    public class EAuthorizationInterceptor : EInterceptorBase
    {
        /// <inheritdoc />
        public override void InterceptSynchronous(IInvocation invocation)
        {
            Authorize(invocation);
            invocation.Proceed();
        }

        /// <inheritdoc />
        protected override async Task InternalInterceptAsynchronous(IInvocation invocation)
        {
            Authorize(invocation);
            invocation.Proceed();
            await (Task)invocation.ReturnValue;
        }

        /// <inheritdoc />
        protected override async Task<TResult> InternalInterceptAsynchronous<TResult>(IInvocation invocation)
        {
            Authorize(invocation);
            invocation.Proceed();
            return await (Task<TResult>)invocation.ReturnValue;
        }

        /// <summary>
        /// 类或方法是否标注了 <see cref="IEAuthorizeAttribute"/>（决定组件是否挂本拦截器）。
        /// </summary>
        internal static bool IsAuthorizationRequired(Type type)
        {
            // One marked public method is enough to proxy the whole component; Authorize then
            // filters the calls one by one.
            return Has<IEAuthorizeAttribute>(type) || type.GetMethods().Any(Has<IEAuthorizeAttribute>);
        }

        private static void Authorize(IInvocation invocation)
        {
            // 全局放行，或方法标注了放行，或类标注了放行而方法未标注授权时，不做校验
            if (EAppSetting.Authorization.AllowAnonymous)
            {
                return;
            }

            // MethodInvocationTarget is the implementing class's method, where its attributes
            // live; Method may be the interface method, which has none.
            var method = invocation.MethodInvocationTarget ?? invocation.Method;
            var type = invocation.TargetType ?? method.DeclaringType;
            // Here && binds tighter than ||. For example, a class marked [EAllowAnonymous] with a
            // method marked [EAuthorize] still validates, while a method marked [EAllowAnonymous]
            // always skips validation.
            if (Has<IEAllowAnonymousAttribute>(method) ||
                Has<IEAllowAnonymousAttribute>(type) && !Has<IEAuthorizeAttribute>(method))
            {
                return;
            }

            // A method with no mark on a proxied class whose class is also unmarked passes without
            // a check.
            if (Has<IEAuthorizeAttribute>(method) || Has<IEAuthorizeAttribute>(type))
            {
                JwtHelper.ValidateToken<ETokenInfo>();
            }
        }

        private static bool Has<TAttribute>(MemberInfo member)
        {
            // With inherit set to true, marks on base classes or overridden base methods also
            // count, and any attribute implementing the marker interface matches.
            return member.GetCustomAttributes(true).OfType<TAttribute>().Any();
        }
    }
}
