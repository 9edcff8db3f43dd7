/*
 * Wraps an ambient TransactionScope, so connections opened while it is current join one
 * transaction. UnitOfWorkManager creates it and makes it current through the shared provider.
 * Complete marks the scope for commit; Dispose then ends the transaction and hands the current
 * slot back to the provider.
 */
using System.Transactions;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 工作单元：开启事务时持有一个 <see cref="TransactionScope"/>，其中打开的连接都登记在该事务里；
    /// 完成后释放即提交，未完成就释放即回滚。
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;
        private readonly TransactionScope _transactionScope;

        /// <summary>
        /// 构造函数：IsTransactional 为 true 或未设置时开启事务。
        /// </summary>
        public UnitOfWork(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider, UnitOfWorkOptions options)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
            Options = options ?? new UnitOfWorkOptions();
            // Null counts as transactional; only an explicit false skips the scope, and then
            // Complete and Dispose have no transaction to act on.
            if (Options.IsTransactional != false)
            {
                // RequiresNew by default, so a nested unit starts its own transaction unless
                // Options.Scope asks for Required. Async flow lets the ambient transaction follow
                // awaits.
                _transactionScope = new TransactionScope(
                    Options.Scope ?? TransactionScopeOption.RequiresNew,
                    new TransactionOptions
                    {
                        IsolationLevel = Options.IsolationLevel ?? IsolationLevel.ReadCommitted,
                        Timeout = Options.Timeout ?? TransactionManager.DefaultTimeout
                    },
                    TransactionScopeAsyncFlowOption.Enabled);
            }
        }

        /// <inheritdoc />
        public string Id { get; } = Guid.NewGuid().ToString("N");

        /// <inheritdoc />
        public IUnitOfWork Outer { get; set; }

        /// <inheritdoc />
        public bool IsDisposed { get; private set; }

        /// <inheritdoc />
        public UnitOfWorkOptions Options { get; }

        /// <summary>
        /// 本工作单元不持有自己的变更跟踪：写入经由登记在其事务中的连接直接进行，这里没有待提交的内容。
        /// </summary>
        public void SaveChanges()
        {
        }

        /// <inheritdoc />
        public void Complete()
        {
            SaveChanges();
            // This only marks the scope; the commit happens in Dispose. TransactionScope throws
            // InvalidOperationException if Complete is called twice.
            _transactionScope?.Complete();
        }

        /// <inheritdoc />
        public Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            Complete();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 释放事务（已完成则提交，否则回滚），并让外层工作单元重新成为当前工作单元。
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose calls return here, so the provider is cleared only once.
            if (IsDisposed)
            {
                return;
            }

            try
            {
                // A failed commit throws from here, and the finally block still clears the current
                // slot so the provider does not stay on a finished unit.
                _transactionScope?.Dispose();
            }
            finally
            {
                // 先出栈再标记已释放：提供者按「当前未释放」的工作单元找外层
                _currentUnitOfWorkProvider.Current = null;
                IsDisposed = true;
            }
        }
    }
}
