/*
 * Wraps a unit of work, and in distributed mode also a TransactionScope, as a disposable block
 * whose state moves one way from Active to Completed or RolledBack. The constructor resolves the
 * unit of work manager and begins a new unit right away, first clearing the ambient units when the
 * block is isolated. Commit completes the unit, disposes it, then completes the TransactionScope.
 * Rollback, and Dispose without a commit, only dispose the unit and the scope, so neither is
 * completed. ExecuteAsync opens an isolated local block for each attempt and reruns the whole
 * callback when the retry policy accepts the failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Logging;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 工作单元事务块
    /// 解决历史上 DbContext、UOW 事件订阅、TransactionScope 重复提交和事件收尾顺序混乱的问题。
    /// 写 using 块里必须手动调用 Commit 或 Rollback，否则块结束时自动回滚。
    /// </summary>
    public sealed class EUnitOfWorkScope : IDisposable
    {
        private readonly EUnitOfWorkScopeOptions _options;
        private readonly bool _isolateFromAmbient;

        /// <summary>
        /// The unit returned by the manager; it is also cast to IUnitOfWork to expose its Id.
        /// </summary>
        private IUnitOfWorkCompleteHandle _handle;
        private TransactionScope _transactionScope;
        /// <summary>
        /// Ensures the unit is disposed at most once across Commit, Rollback and Dispose.
        /// </summary>
        private bool _unitOfWorkReleased;
        /// <summary>
        /// The default value is Active, so a new block is active from the start.
        /// </summary>
        private EUnitOfWorkScopeState _state;
        private bool _disposed;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        /// <summary>
        /// This is null when the handle is not an IUnitOfWork, or after Dispose has cleared it.
        /// </summary>
        public string UnitOfWorkId => (_handle as IUnitOfWork)?.Id;

        public EUnitOfWorkScopeMode Mode => _options.Mode;

        public bool IsCompleted => _state == EUnitOfWorkScopeState.Completed;

        public EUnitOfWorkScope()
            : this(new EUnitOfWorkScopeOptions())
        {
        }

        public EUnitOfWorkScope(EUnitOfWorkScopeOptions options)
            : this(options, isolateFromAmbient: false)
        {
        }

        private EUnitOfWorkScope(EUnitOfWorkScopeOptions options, bool isolateFromAmbient)
        {
            // The options object is kept by reference, so the static Begin methods' writes to Mode
            // on the caller's instance take effect here.
            _options = options ?? new EUnitOfWorkScopeOptions();
            _isolateFromAmbient = isolateFromAmbient;
            _unitOfWorkManager = IocManager.CurrentResolver.Resolve<IUnitOfWorkManager>();
            BeginInternal();
        }

        /// <summary>
        /// 开启一个本地事务块。
        /// 未 Commit 的写操作都会回滚。
        /// </summary>
        public static EUnitOfWorkScope Begin()
        {
            return new EUnitOfWorkScope();
        }

        /// <summary>
        /// 开启本地事务块，模式固定为本地。
        /// </summary>
        public static EUnitOfWorkScope Begin(EUnitOfWorkScopeOptions options)
        {
            var scopeOptions = options ?? new EUnitOfWorkScopeOptions();
            // This writes Local into the caller's own options object, not into a copy.
            scopeOptions.Mode = EUnitOfWorkScopeMode.Local;
            return new EUnitOfWorkScope(scopeOptions);
        }

        /// <summary>
        /// 开启顶层独立的本地事务块。
        /// 进入块前摘掉环境里所有工作单元，确保新库句柄真正使用独立事务。
        /// </summary>
        public static EUnitOfWorkScope BeginIsolated()
        {
            return BeginIsolated(new EUnitOfWorkScopeOptions());
        }

        public static EUnitOfWorkScope BeginIsolated(EUnitOfWorkScopeOptions options)
        {
            var scopeOptions = options ?? new EUnitOfWorkScopeOptions();
            scopeOptions.Mode = EUnitOfWorkScopeMode.Local;
            return new EUnitOfWorkScope(scopeOptions, isolateFromAmbient: true);
        }

        /// <summary>
        /// 开启分布式事务块。
        /// 只有明确需要 MSDTC 参与跨数据源协调时使用。
        /// </summary>
        public static EUnitOfWorkScope BeginDistributed()
        {
            return BeginDistributed(new EUnitOfWorkScopeOptions());
        }

        public static EUnitOfWorkScope BeginDistributed(EUnitOfWorkScopeOptions options)
        {
            var scopeOptions = options ?? new EUnitOfWorkScopeOptions();
            scopeOptions.Mode = EUnitOfWorkScopeMode.Distributed;
            return new EUnitOfWorkScope(scopeOptions);
        }

        /// <summary>
        /// 以事务块为单位执行一次业务，遇到数据库并发冲突或瞬时故障时整体重跑。
        /// 每次尝试都会先摘掉环境里已有的工作单元：重试要求每次尝试互不污染，否则外层的脏数据会跟过来。回调收到的是调用方传入的 <see cref="CancellationToken"/>。
        /// <para>
        /// 重试只该用于幂等的业务变更。回调内若有副作用（读写缓存、发消息、调外部 API），重试会让它们执行多次，须自行保证幂等。
        /// </para>
        /// </summary>
        public static Task ExecuteAsync(
            Func<CancellationToken, Task> action,
            EUnitOfWorkRetryOptions retryOptions = null,
            CancellationToken cancellationToken = default)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // The void overload reuses the generic retry loop by returning a dummy bool.
            return ExecuteCoreAsync<bool>(async cancellation =>
            {
                await action(cancellation).ConfigureAwait(false);
                return true;
            }, retryOptions, cancellationToken);
        }

        /// <summary>
        /// 以事务块为单位执行一次带返回值的业务，遇到数据库并发冲突或瞬时故障时整体重跑。
        /// </summary>
        public static Task<TResult> ExecuteAsync<TResult>(
            Func<CancellationToken, Task<TResult>> action,
            EUnitOfWorkRetryOptions retryOptions = null,
            CancellationToken cancellationToken = default)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return ExecuteCoreAsync(action, retryOptions, cancellationToken);
        }

        private static async Task<TResult> ExecuteCoreAsync<TResult>(
            Func<CancellationToken, Task<TResult>> action,
            EUnitOfWorkRetryOptions retryOptions,
            CancellationToken cancellationToken)
        {
            var options = retryOptions ?? new EUnitOfWorkRetryOptions();
            var policy = options.Policy ?? EDefaultUnitOfWorkRetryPolicy.Instance;
            // A MaxAttempts below 1 becomes 1, which means a single try with no retry.
            var maxAttempts = Math.Max(1, options.MaxAttempts);
            // The options are built once and shared by every attempt; BeginIsolated sets Mode to
            // Local on them again each time.
            var scopeOptions = CreateScopeOptions(options.ScopeOptions);

            // The loop ends only by returning or by throwing. With the defaults: attempt 1 fails
            // on a deadlock and waits about 200 ms, attempt 2 fails and waits about 400 ms, and
            // when attempt 3 fails the filter is false because attempt equals maxAttempts, so the
            // exception propagates.
            for (var attempt = 1; ; attempt++)
            {
                // This check also runs after each backoff wait, before the next block is opened.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // 「回调抛错 = 块内不会 Commit = 本次尝试回滚」，异常向上传递后由块 Dispose 回滚。
                    using (var scope = BeginIsolated(scopeOptions))
                    {
                        // Because the catch has an exception filter, ShouldRetry runs while this
                        // attempt's block is still undisposed. The block is disposed, and so
                        // rolled back, before the catch body runs.
                        var result = await action(cancellationToken).ConfigureAwait(false);
                        // A failure in CommitAsync goes through the same retry filter as a failure
                        // in the callback.
                        await scope.CommitAsync(cancellationToken).ConfigureAwait(false);
                        return result;
                    }
                }
                catch (Exception exception) when (attempt < maxAttempts &&
                                                 !cancellationToken.IsCancellationRequested &&
                                                 policy.ShouldRetry(exception, attempt))
                {
                    // The delay is computed from the number of the attempt that just failed.
                    var delay = options.GetDelay(attempt);
                    // If the OnRetry hook throws, that exception escapes the catch body and ends
                    // the loop.
                    NotifyRetry(options, new EUnitOfWorkRetryContext(attempt, maxAttempts, delay, exception));

                    if (delay > TimeSpan.Zero)
                    {
                        // Cancellation during the wait throws OperationCanceledException out of
                        // the loop, and that is not retried.
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Passing Scope = Suppress in the source makes every attempt non-transactional, because
        /// BeginInternal maps Suppress to IsTransactional false.
        /// </summary>
        private static EUnitOfWorkScopeOptions CreateScopeOptions(EUnitOfWorkScopeOptions source)
        {
            // 用一副全新的选项，避免一次尝试修改本次调用方共享的选项实例
            return new EUnitOfWorkScopeOptions
            {
                Mode = EUnitOfWorkScopeMode.Local,
                IsolationLevel = source?.IsolationLevel,
                Timeout = source?.Timeout,
                Scope = source?.Scope ?? TransactionScopeOption.RequiresNew,
                AsyncFlowOption = source?.AsyncFlowOption ?? TransactionScopeAsyncFlowOption.Enabled
            };
        }

        private static void NotifyRetry(EUnitOfWorkRetryOptions options, EUnitOfWorkRetryContext context)
        {
            if (options.OnRetry != null)
            {
                options.OnRetry(context);
                return;
            }

            // When no hook is set, the default is a warning through the shared logger.
            LogHelper.Logger.Warn(context.ToString());
        }

        /// <summary>
        /// Order matters: complete the unit, dispose it, then mark the TransactionScope complete;
        /// the scope commits only later, when Dispose disposes it. If a step throws, the state
        /// stays Active so that Rollback can still clean up.
        /// </summary>
        public void Commit()
        {
            EnsureUsable();
            EnsureNotFinished();

            try
            {
                _handle?.Complete();
                ReleaseUnitOfWork();
                _transactionScope?.Complete();
                _state = EUnitOfWorkScopeState.Completed;
            }
            catch
            {
                // 标记失败，允许调用方继续走 Rollback 清理现场。
                _state = EUnitOfWorkScopeState.Active;
                throw;
            }
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            EnsureUsable();
            EnsureNotFinished();

            try
            {
                if (_handle != null)
                {
                    await _handle.CompleteAsync(cancellationToken);
                }

                // In distributed mode the unit is disposed before the outer TransactionScope is
                // marked complete.
                ReleaseUnitOfWork();
                _transactionScope?.Complete();
                _state = EUnitOfWorkScopeState.Completed;
            }
            catch
            {
                // 标记失败，允许调用方继续走 Rollback 清理现场。
                _state = EUnitOfWorkScopeState.Active;
                throw;
            }
        }

        /// <summary>
        /// Rollback does not call Complete; it only disposes the unit and the uncompleted
        /// TransactionScope, so both end without being completed.
        /// </summary>
        public void Rollback()
        {
            EnsureUsable();
            EnsureNotFinished();

            try
            {
                // Errors from disposing the unit are swallowed so that the TransactionScope below
                // is still disposed.
                ReleaseUnitOfWork();
            }
            catch
            {
                // 回滚优先保存原始业务异常，工作单元释放异常吞掉。
            }

            DisposeTransactionScope(ignoreErrors: true);
            _state = EUnitOfWorkScopeState.RolledBack;
        }

        /// <summary>
        /// Dispose is idempotent through _disposed; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_state == EUnitOfWorkScopeState.Completed)
            {
                // 已 Commit 的场景不再补调工作单元 Complete，避免重复事件。
                try
                {
                    // Disposing a completed TransactionScope is what commits it, so errors here
                    // propagate.
                    DisposeTransactionScope(ignoreErrors: false);
                }
                finally
                {
                    _handle = null;
                }

                return;
            }

            // 写块里忘记 Commit/Rollback 时，兜底为未完成
            try
            {
                // After a Rollback, the unit is already released and the scope is already null, so
                // these calls do nothing.
                ReleaseUnitOfWork();
            }
            catch
            {
            }

            DisposeTransactionScope(ignoreErrors: true);
            // Only an Active block becomes RolledBack; a block that is already RolledBack keeps
            // its state.
            if (_state == EUnitOfWorkScopeState.Active)
            {
                _state = EUnitOfWorkScopeState.RolledBack;
            }

            _handle = null;
        }

        private void BeginInternal()
        {
            if (_isolateFromAmbient)
            {
                // 方法级独立块：从第一个语句开始就把调用栈上已有的工作单元摘掉，
                // 确保 UnitOfWorkManager.Begin 不会复用外层句柄
                DetachAmbient();
            }

            if (_options.Mode == EUnitOfWorkScopeMode.Distributed)
            {
                // This is a process-wide static setting, so it affects every transaction in the
                // process from this point on.
                TransactionManager.ImplicitDistributedTransactions = true;
                // TransactionScope 只承载 MSDTC 协调；实际数据库事务由内部工作单元开启与提交
                _transactionScope = new TransactionScope(
                    _options.Scope,
                    new TransactionOptions
                    {
                        IsolationLevel = _options.IsolationLevel ?? IsolationLevel.ReadCommitted,
                        Timeout = _options.Timeout ?? TransactionManager.DefaultTimeout
                    },
                    _options.AsyncFlowOption);

                // The unit is begun after the TransactionScope, so the scope is already ambient
                // when the unit is created.
                _handle = _unitOfWorkManager.Begin(new UnitOfWorkOptions
                {
                    Scope = TransactionScopeOption.RequiresNew,
                    IsTransactional = false
                });
                return;
            }

            // In local mode only Suppress changes the outcome, giving a non-transactional unit.
            // Every other Scope value gives a transactional unit that is always RequiresNew.
            var transactional = _options.Scope != TransactionScopeOption.Suppress;
            _handle = _unitOfWorkManager.Begin(new UnitOfWorkOptions
            {
                Scope = TransactionScopeOption.RequiresNew,
                IsTransactional = transactional,
                IsolationLevel = _options.IsolationLevel,
                Timeout = _options.Timeout
            });
        }

        private static void DetachAmbient()
        {
            // With the AsyncLocal provider, each null assignment pops one level to the Outer unit,
            // so the loop clears up to 64 nested units.
            var currentProvider = IocManager.CurrentResolver.Resolve<ICurrentUnitOfWorkProvider>();
            for (var i = 0; i < 64 && currentProvider.Current != null; i++)
            {
                currentProvider.Current = null;
            }
        }

        private void ReleaseUnitOfWork()
        {
            if (_unitOfWorkReleased || _handle == null)
            {
                return;
            }

            // The flag is set before Dispose, so a Dispose that throws is not attempted again.
            _unitOfWorkReleased = true;
            _handle.Dispose();
        }

        private void DisposeTransactionScope(bool ignoreErrors)
        {
            var scope = _transactionScope;
            if (scope == null)
            {
                return;
            }

            // The field is cleared first, so a second call does nothing even if this Dispose
            // throws.
            _transactionScope = null;
            if (ignoreErrors)
            {
                try
                {
                    scope.Dispose();
                }
                catch
                {
                }
            }
            else
            {
                scope.Dispose();
            }
        }

        private void EnsureUsable()
        {
            if (_disposed)
            {
                throw new EException("事务块已经释放，不能再操作。请把 Commit/Rollback 写在 using 块内部。");
            }
        }

        private void EnsureNotFinished()
        {
            if (_state != EUnitOfWorkScopeState.Active)
            {
                // This is also thrown for Commit after Rollback, or for a second Rollback, since
                // any state other than Active is rejected.
                throw new EException($"同一个事务块只能提交一次（当前状态：{_state}）。");
            }
        }

        private enum EUnitOfWorkScopeState
        {
            Active,
            Completed,
            RolledBack
        }
    }
}
