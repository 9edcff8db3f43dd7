/*
 * Starts units of work. Begin builds a UnitOfWork over the shared provider, makes it current, and
 * returns it as the handle the caller completes and disposes. Current reads straight from the
 * provider.
 */
using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 工作单元管理器：开启工作单元并把它设为当前工作单元。
    /// </summary>
    public class UnitOfWorkManager : IUnitOfWorkManager, ITransientDependency
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;

        /// <summary>
        /// 构造函数
        /// </summary>
        public UnitOfWorkManager(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
        }

        /// <inheritdoc />
        public IActiveUnitOfWork Current => _currentUnitOfWorkProvider.Current;

        /// <summary>
        /// 开启一个新的工作单元（提供者会把先前的当前工作单元记为它的外层）。
        /// </summary>
        public IUnitOfWorkCompleteHandle Begin(UnitOfWorkOptions options)
        {
            var unitOfWork = new UnitOfWork(_currentUnitOfWorkProvider, options);
            // Set after construction, so the transaction already exists when the unit becomes
            // current. The returned handle must be disposed to clear it again.
            _currentUnitOfWorkProvider.Current = unitOfWork;
            return unitOfWork;
        }
    }
}
