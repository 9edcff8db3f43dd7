/*
 * Flattens an enum value into its int value, member name and description, for display or
 * serialization.
 */
using System;

namespace BribeVik.Framework.Enums
{
    /// <summary>
    /// 枚举模型
    /// </summary>
    public struct EnumModel
    {
        public EnumModel(System.Enum um)
        {
            // Convert.ChangeType to int throws OverflowException for an enum whose underlying
            // value does not fit in an int.
            this.value = (int)Convert.ChangeType(um, typeof(int));
            // For a value with no named member, ToString gives the number as text.
            this.name = um.ToString();
            this.text = EnumHelper.GetDescription(um);
        }
        /// <summary>
        /// 值
        /// </summary>
        public int value { get; set; }

        /// <summary>
        /// 名字
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 中文描述
        /// </summary>
        public string text { get; set; }
    }
}
