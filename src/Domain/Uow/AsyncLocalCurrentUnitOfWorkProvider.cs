/*
 * Tracks the ambient unit of work for each asynchronous flow in one static AsyncLocal slot, so
 * every instance of the provider reads and writes the same state. A value set inside an awaited
 * method flows to its continuations but not back to the caller. Reading skips disposed units by
 * walking Outer links, at most 64 steps. Writing a unit links the previously current unit as its
 * Outer, and writing null pops back to the current unit's Outer, so set and clear calls are
 * expected to pair in nesting order.
 */
using System.Threading;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 基于异步本地流（System.Threading.AsyncLocal）的当前工作单元提供者实现
    /// 使用 AsyncLocal 存储当前工作单元，确保在异步操作中正确传递
    /// </summary>
    public class AsyncLocalCurrentUnitOfWorkProvider : ICurrentUnitOfWorkProvider, BribeVik.Framework.Dependency.ITransientDependency
    {
        /// <summary>
        /// 异步本地变量，存储当前工作单元的包装器
        /// </summary>
        private static readonly AsyncLocal<LocalUowWrapper> AsyncLocalUow = new AsyncLocal<LocalUowWrapper>();

        /// <summary>
        /// 实现 ICurrentUnitOfWorkProvider 接口的当前工作单元属性
        /// 获取或设置当前工作单元实例
        /// </summary>
        [Castle.Core.DoNotWire]
        public IUnitOfWork Current
        {
            get => GetCurrentUow();
            set => SetCurrentUow(value);
        }

        /// <summary>
        /// 日志记录器
        /// 用于记录操作日志和调试信息
        /// </summary>
        public Castle.Core.Logging.ILogger Logger { get; set; }

        /// <summary>
        /// 构造函数
        /// 初始化日志记录器为空日志记录器
        /// </summary>
        public AsyncLocalCurrentUnitOfWorkProvider()
        {
            Logger = Castle.Core.Logging.NullLogger.Instance;
        }

        /// <summary>
        /// 获取当前工作单元
        /// 从异步本地存储中获取工作单元，并处理已释放的情况
        /// </summary>
        /// <returns>当前工作单元实例，如果不存在则返回 null</returns>
        private static IUnitOfWork GetCurrentUow()
        {
            // The loop body is empty; all the work is in the condition and the step. Example: if
            // the stored unit is disposed and its Outer is live, the walk stops at that Outer and
            // returns it. If the chain ends, or every unit within 64 steps is disposed, the result
            // is null.
            var uow = AsyncLocalUow.Value?.UnitOfWork;

            // 从工作单元层级向上查找未释放的工作单元
            for (int i = 0; i < 64 && uow != null && uow.IsDisposed; i++, uow = uow.Outer)
            {
            }

            // 如果找到所有层级的工作单元都已释放，则返回 null
            return uow == null || !uow.IsDisposed ? uow : null;
        }

        /// <summary>
        /// 设置当前工作单元
        /// 将工作单元存储到异步本地存储中，并自动管理工作单元的层级关系
        /// </summary>
        /// <param name="value">要设置的工作单元，如果为 null 则清空当前工作单元</param>
        private static void SetCurrentUow(IUnitOfWork value)
        {
            // The field is static, so this one lock serializes setters across all provider
            // instances and threads, while each flow still sees its own Value.
            lock (AsyncLocalUow)
            {
                var current = AsyncLocalUow.Value?.UnitOfWork;
                // A disposed stored unit is swapped for the nearest live outer unit, so a new unit
                // is not linked to a disposed one as its Outer.
                var currentUow = current != null && current.IsDisposed ? GetCurrentUow() : current;

                if (value == null)
                {
                    // 清空当前工作单元
                    if (currentUow == null)
                    {
                        // 如果当前没有工作单元，直接清空
                        AsyncLocalUow.Value = null;
                        return;
                    }

                    // 将当前工作单元替换为其外层工作单元
                    value = currentUow.Outer;
                    // This also covers a unit that is its own Outer, which would otherwise stay
                    // current forever. Example: clearing B whose Outer is A makes A current, and
                    // clearing A when A has no Outer empties the slot.
                    AsyncLocalUow.Value = value == null || value == currentUow ? null : new LocalUowWrapper(value);
                    return;
                }

                // 如果新工作单元是当前工作单元的外层，直接设置
                if (currentUow != null && value == currentUow.Outer)
                {
                    // Setting the current unit's own Outer counts as a pop. Without this branch,
                    // the next step would point that outer unit back at the current one and form a
                    // cycle.
                    AsyncLocalUow.Value = new LocalUowWrapper(value);
                    return;
                }

                // 如果当前工作单元存在且不是新工作单元本身，建立外层关系
                if (currentUow != null && currentUow != value)
                {
                    // Setting the unit that is already current leaves its Outer link untouched.
                    value.Outer = currentUow;
                }

                // 设置新的工作单元
                AsyncLocalUow.Value = new LocalUowWrapper(value);
            }
        }

        /// <summary>
        /// 本地工作单元包装器
        /// 用于在 AsyncLocal 中存储工作单元，确保引用类型的正确传递
        /// </summary>
        private class LocalUowWrapper
        {
            /// <summary>
            /// 工作单元实例
            /// </summary>
            public IUnitOfWork UnitOfWork { get; set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="unitOfWork">工作单元实例</param>
            public LocalUowWrapper(IUnitOfWork unitOfWork)
            {
                UnitOfWork = unitOfWork;
            }
        }
    }
}
