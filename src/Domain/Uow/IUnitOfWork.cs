namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 当前活动的工作单元
    /// </summary>
    public interface IActiveUnitOfWork
    {
        /// <summary>选项</summary>
        UnitOfWorkOptions Options { get; }

        /// <summary>保存变更</summary>
        void SaveChanges();
    }

    /// <summary>
    /// 工作单元的完成句柄；未完成就释放即回滚
    /// </summary>
    public interface IUnitOfWorkCompleteHandle : IDisposable
    {
        /// <summary>完成</summary>
        void Complete();

        /// <summary>完成</summary>
        Task CompleteAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 工作单元
    /// </summary>
    public interface IUnitOfWork : IActiveUnitOfWork, IUnitOfWorkCompleteHandle
    {
        /// <summary>标识</summary>
        string Id { get; }

        /// <summary>外层工作单元</summary>
        IUnitOfWork Outer { get; set; }

        /// <summary>是否已释放</summary>
        bool IsDisposed { get; }
    }

    /// <summary>
    /// 当前工作单元提供者
    /// </summary>
    public interface ICurrentUnitOfWorkProvider
    {
        /// <summary>当前工作单元</summary>
        IUnitOfWork Current { get; set; }
    }

    /// <summary>
    /// 工作单元管理器
    /// </summary>
    public interface IUnitOfWorkManager
    {
        /// <summary>当前工作单元；没有时为 null</summary>
        IActiveUnitOfWork Current { get; }

        /// <summary>开启工作单元</summary>
        IUnitOfWorkCompleteHandle Begin(UnitOfWorkOptions options);
    }
}
