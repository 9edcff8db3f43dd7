/*
 * Turns resolve arguments into a connection string taken from startup configuration. The name
 * comes from a non-blank string under "ConnectionStringName", or else from
 * EConnectionStringNameAttribute.GetName on the DbContextConcreteType or DbContextType argument.
 * EConfig.ResolveConnectionString looks that name up. When no usable setting is found, the method
 * logs a warning and returns an empty string instead of throwing.
 */
using Castle.Core.Logging;
using BribeVik.Framework.Config;
using BribeVik.Framework.Configuration.Startup;
using BribeVik.Framework.Dependency;
using System;
using System.Threading.Tasks;

namespace BribeVik.Framework.Domain.Uow
{
    public class DefaultConnectionStringResolver : IConnectionStringResolver, ITransientDependency
    {
        public const string ConnectionStringNameArgument = "ConnectionStringName";

        public ILogger Logger { get; set; } = NullLogger.Instance;
        private readonly IEStartupConfiguration _configuration;

        public DefaultConnectionStringResolver(IEStartupConfiguration configuration)
        {
            _configuration = configuration;
        }

        public virtual string GetNameOrConnectionString(ConnectionStringResolveArgs args)
        {
            Check.NotNull(args, nameof(args));

            var connectionStringName = ResolveConnectionStringName(args);
            var setting = EConfig.ResolveConnectionString(connectionStringName);

            if (setting != null && setting.HasConnectionString)
            {
                Logger.Debug($"连接配置已解析：{setting}");
                return setting.ConnectionString;
            }

            //请配置“ConnectionStrings:节点”下的节点值

            Logger.Warn(string.IsNullOrWhiteSpace(connectionStringName)
                ? "未在配置中找到 ConnectionStrings，连接串解析为空；若未使用 DbContext.OnConfiguring 自行装配，将因缺少 DbContextOptions 而报错。"
                : $"未在配置中找到连接配置「{connectionStringName}」（查找键：ConnectionStrings:{connectionStringName} 或顶层 {connectionStringName}），连接串解析为空。");
            // An empty string, not null, signals that nothing was found, and the caller decides
            // how to fail.
            return string.Empty;
        }

        /// <summary>
        /// 连接配置名：优先取显式参数，否则按 DbContext 具体类型、再按 DbContext 类型解析。
        /// </summary>
        protected virtual string ResolveConnectionStringName(ConnectionStringResolveArgs args)
        {
            // A value under this key that is not a string, or is blank, is ignored, and resolution
            // falls through to the type-based lookup.
            if (args.TryGetValue(ConnectionStringNameArgument, out var value) &&
                value is string explicitName &&
                !string.IsNullOrWhiteSpace(explicitName))
            {
                return explicitName;
            }

            // The concrete type wins when both types are present; if neither argument holds a
            // Type, GetName receives null.
            return EConnectionStringNameAttribute.GetName(
                GetArgumentType(args, "DbContextConcreteType") ??
                GetArgumentType(args, "DbContextType"));
        }

        private static Type GetArgumentType(ConnectionStringResolveArgs args, string key)
        {
            // A value of any other type under the key counts as absent.
            return args.TryGetValue(key, out var value) && value is Type type ? type : null;
        }

        public virtual Task<string> GetNameOrConnectionStringAsync(ConnectionStringResolveArgs args)
        {
            // The lookup runs before the task is created, so an exception, such as a null args, is
            // thrown at the call instead of being stored in the returned task.
            return Task.FromResult(GetNameOrConnectionString(args));
        }
    }
}
