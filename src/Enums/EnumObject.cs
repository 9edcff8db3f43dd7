/*
 * Display record for an enum-like item with an id, name, description and optional picture, built
 * either from an enum value or from values supplied directly.
 */
using System;

namespace BribeVik.Framework.Enums
{
    /// <summary>
    /// 枚举对象
    /// </summary>
    public struct EnumObject
    {
        /// <summary>
        /// 编号
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 图片
        /// </summary>
        public string Picture { get; set; }

        public EnumObject(System.Enum um, string picture = null)
        {
            // The conversion throws OverflowException when the enum's underlying value does not
            // fit in an int.
            this.ID = (int)Convert.ChangeType(um, typeof(int));
            this.Name = um.ToString();
            this.Description = EnumHelper.GetDescription(um);
            this.Picture = picture;
        }

        public EnumObject(int id, string name)
        {
            this.ID = id;
            // The two-argument form uses the name as the description as well.
            this.Name = this.Description = name;
            this.Picture = null;
        }

        public EnumObject(int id, string name, string description, string picture)
        {
            this.ID = id;
            this.Name = name;
            this.Description = description;
            this.Picture = picture;
        }
    }
}
