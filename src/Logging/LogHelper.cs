/*
 * Gives static code a logger from the current IocManager, checking registration first so the code
 * still runs when no logging is set up.
 */
using BribeVik.Framework.Dependency;
using Castle.Core.Logging;

namespace BribeVik.Framework.Logging
{
    /// <summary>
    /// 日志帮助类
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// 由 IocManager 中注册的 ILoggerFactory 创建的日志记录器；未注册时为 NullLogger。
        /// </summary>
        public static ILogger Logger
        {
            get
            {
                var iocManager = IocManager.Instance;
                // Evaluated on every read, so it follows ResetCurrentResolver and a factory
                // registered later. A logger a caller keeps does not change.
                return iocManager.IsRegistered(typeof(ILoggerFactory))
                    ? iocManager.Resolve<ILoggerFactory>().Create(typeof(LogHelper))
                    : NullLogger.Instance;
            }
        }
    }
}
