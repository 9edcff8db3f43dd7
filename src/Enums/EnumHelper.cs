/*
 * Turns an enum value into display text from its [Description] attribute, falling back to the
 * value's name.
 */
using System.ComponentModel;
using System.Reflection;

namespace BribeVik.Framework.Enums
{
    /// <summary>
    /// 枚举帮助类
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// 取枚举值 [Description] 的文字，没有时取其名称。
        /// </summary>
        public static string GetDescription(System.Enum value)
        {
            var name = value.ToString();
            // A combined flags value or an undefined number has no matching field, so the plain
            // ToString text, such as "Read, Write" or "5", is returned.
            var field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
