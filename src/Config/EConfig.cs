/*
 * Gives the framework one configuration source: a lazily built default from appsettings.json and
 * environment variables, or whatever the host assigns. GetAppSetting and ResolveConnectionString
 * both read through GetRaw, so once a host assigns its configuration, every later lookup uses it.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace BribeVik.Framework.Config
{
    /// <summary>
    /// 配置读取入口：默认读程序目录下的 appsettings.json 与环境变量；宿主可通过 <see cref="Configuration"/> 换成自己的配置。
    /// </summary>
    public static class EConfig
    {
        private const string ConnectionStringsSection = "ConnectionStrings";

        private static IConfiguration _configuration;

        /// <summary>
        /// 当前使用的配置；首次读取时按默认方式构建。
        /// </summary>
        public static IConfiguration Configuration
        {
            // EnsureInitialized builds the default only while the field is null, so a host
            // assignment made first means the default is never built. Racing first reads may each
            // build one, but only one is stored.
            get => LazyInitializer.EnsureInitialized(ref _configuration, () => new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build());
            // Assigning null makes the next read build the default again.
            set => _configuration = value;
        }

        /// <summary>
        /// 配置原文；未配置时返回 null。
        /// </summary>
        public static string GetRaw(string key)
        {
            return Configuration[key];
        }

        /// <summary>
        /// 取配置值并转换为 <typeparamref name="T"/>；未配置、空白或无法转换时返回 <paramref name="defaultValue"/>。
        /// </summary>
        public static T GetAppSetting<T>(string key, T defaultValue)
        {
            var raw = GetRaw(key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return defaultValue;
            }

            // A nullable target converts to its underlying type, so int? turns "5" into 5.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                // Enums parse by name or number, ignoring case. Other types use the invariant
                // culture, so "1.5" becomes 1.5 for double whatever the machine culture is.
                return (T)(type.IsEnum ? Enum.Parse(type, raw, true) : Convert.ChangeType(raw, type, CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                // Only conversion failures fall back to the default; for example, "abc" read as
                // int returns defaultValue.
                return defaultValue;
            }
        }

        /// <summary>
        /// 按名称解析连接串：先查 ConnectionStrings:{name}，再查顶层 {name}；名称为空时取 ConnectionStrings 下的第一项。
        /// </summary>
        public static EConnectionStringSetting ResolveConnectionString(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                // Children that hold only subsections have no Value and are skipped. Path is the
                // full key, such as ConnectionStrings:Main.
                var first = Configuration.GetSection(ConnectionStringsSection).GetChildren()
                    .FirstOrDefault(child => !string.IsNullOrWhiteSpace(child.Value));
                return new EConnectionStringSetting(first?.Path ?? ConnectionStringsSection, first?.Value);
            }

            // The sectioned key wins: the name Main tries ConnectionStrings:Main first, then the
            // top-level Main.
            foreach (var key in new[] { ConnectionStringsSection + ":" + name, name })
            {
                var value = GetRaw(key);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return new EConnectionStringSetting(key, value);
                }
            }

            // When nothing is found, the sectioned key is reported and HasConnectionString is
            // false.
            return new EConnectionStringSetting(ConnectionStringsSection + ":" + name, null);
        }
    }

    /// <summary>
    /// 解析出的连接配置：ToString 只写出配置键，不写出连接串本身。
    /// </summary>
    public sealed class EConnectionStringSetting
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EConnectionStringSetting(string key, string connectionString)
        {
            Key = key;
            ConnectionString = connectionString;
        }

        /// <summary>配置键</summary>
        public string Key { get; }

        /// <summary>连接串</summary>
        public string ConnectionString { get; }

        /// <summary>是否取到连接串</summary>
        public bool HasConnectionString => !string.IsNullOrWhiteSpace(ConnectionString);

        /// <inheritdoc />
        public override string ToString() => $"{Key}（{(HasConnectionString ? "已配置" : "未配置")}）";
    }
}
