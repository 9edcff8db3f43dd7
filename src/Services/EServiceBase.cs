using BribeVik.Framework.Domain.Uow;
using Castle.Core.Logging;

namespace BribeVik.Framework.Services
{
    /// <summary>
    /// 服务基类：日志与工作单元管理器由容器注入。
    /// </summary>
    public abstract class EServiceBase
    {
        /// <summary>日志记录器；容器注入前为 NullLogger</summary>
        public ILogger Logger { get; set; } = NullLogger.Instance;

        /// <summary>工作单元管理器</summary>
        public IUnitOfWorkManager UnitOfWorkManager { get; set; }
    }
}
