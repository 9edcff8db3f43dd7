using System.Transactions;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 事务块模式
    /// </summary>
    public enum EUnitOfWorkScopeMode
    {
        /// <summary>本地事务</summary>
        Local,

        /// <summary>分布式事务（MSDTC）</summary>
        Distributed
    }

    /// <summary>
    /// 事务块选项
    /// </summary>
    public class EUnitOfWorkScopeOptions
    {
        /// <summary>模式</summary>
        public EUnitOfWorkScopeMode Mode { get; set; }

        /// <summary>隔离级别；为 null 时用 ReadCommitted</summary>
        public IsolationLevel? IsolationLevel { get; set; }

        /// <summary>超时；为 null 时用默认超时</summary>
        public TimeSpan? Timeout { get; set; }

        /// <summary>事务范围；Suppress 表示不开事务</summary>
        public TransactionScopeOption Scope { get; set; } = TransactionScopeOption.Required;

        /// <summary>事务是否随异步流程传递</summary>
        public TransactionScopeAsyncFlowOption AsyncFlowOption { get; set; } = TransactionScopeAsyncFlowOption.Enabled;
    }

    /// <summary>
    /// 工作单元选项
    /// </summary>
    public class UnitOfWorkOptions
    {
        /// <summary>事务范围</summary>
        public TransactionScopeOption? Scope { get; set; }

        /// <summary>是否开启事务；为 null 时开启</summary>
        public bool? IsTransactional { get; set; }

        /// <summary>隔离级别</summary>
        public IsolationLevel? IsolationLevel { get; set; }

        /// <summary>超时</summary>
        public TimeSpan? Timeout { get; set; }

        /// <summary>仓储写入后是否自动保存</summary>
        public bool AutoSaveChanges { get; set; } = true;
    }
}
