using System.Reflection;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 指定类（如 DbContext）使用的连接配置名，对应 ConnectionStrings:{Name}。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EConnectionStringNameAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EConnectionStringNameAttribute(string name)
        {
            Name = name;
        }

        /// <summary>连接配置名</summary>
        public string Name { get; }

        /// <summary>
        /// 类型上标注的连接配置名；类型为 null 或未标注时返回 null。
        /// </summary>
        public static string GetName(Type type)
        {
            return type?.GetCustomAttribute<EConnectionStringNameAttribute>()?.Name;
        }
    }
}
