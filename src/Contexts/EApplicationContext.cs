/*
 * Carries per-request details through async code by way of AsyncLocal. BeginScope installs a fresh
 * context, and disposing its handle restores the previous one, so nested scopes unwind like a
 * stack.
 */
using BribeVik.Framework.Domain.Uow;

namespace BribeVik.Framework.Contexts
{
    /// <summary>
    /// 应用上下文：随异步流程传递的当前请求信息。
    /// </summary>
    public class EApplicationContext
    {
        /// <summary>
        /// AsyncLocal values flow into awaited and started tasks, but a value set inside a child
        /// flow does not propagate back to its caller.
        /// </summary>
        private static readonly AsyncLocal<EApplicationContext> CurrentContext = new AsyncLocal<EApplicationContext>();

        /// <summary>当前异步流程的上下文；没有时为 null。</summary>
        public static EApplicationContext Current => CurrentContext.Value;

        /// <summary>追踪标识</summary>
        public string TraceId { get; set; }

        /// <summary>用户 ID</summary>
        public string UserId { get; set; }

        /// <summary>用户名</summary>
        public string UserName { get; set; }

        /// <summary>租户 ID</summary>
        public string TenantId { get; set; }

        /// <summary>客户端 IP</summary>
        public string ClientIp { get; set; }

        /// <summary>附加数据</summary>
        public Dictionary<string, object> Items { get; } = new Dictionary<string, object>();

        /// <summary>
        /// 新建上下文，由 <paramref name="configure"/> 填写后设为当前；释放返回的句柄时恢复先前的上下文。
        /// </summary>
        public static IDisposable BeginScope(Action<EApplicationContext> configure)
        {
            // Captured before the swap, so disposal restores the outer context, or null when there
            // was none.
            var previous = CurrentContext.Value;
            var context = new EApplicationContext();
            // configure runs before the swap, so Current still shows the outer context while it
            // runs. A null configure leaves every field empty.
            configure?.Invoke(context);
            CurrentContext.Value = context;
            return new DisposeAction(() => CurrentContext.Value = previous);
        }
    }
}
