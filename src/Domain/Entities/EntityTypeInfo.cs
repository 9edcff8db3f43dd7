using System;

namespace BribeVik.Framework.Domain.Entities
{
    /// <summary>
    /// 数据实体类型信息
    /// </summary>
    public class EntityTypeInfo
    {
        /// <summary>
        /// 实体类型
        /// </summary>
        public Type EntityType { get; private set; }

        /// <summary>
        /// 实体类型的定义类类型
        /// </summary>
        public Type DeclaringType { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="entityType">实体类型</param>
        /// <param name="declaringType">实体类型定义类的类型</param>
        public EntityTypeInfo(Type entityType, Type declaringType)
        {
            // Both values are stored as given, without null checks. With private setters, they are
            // fixed after construction.
            EntityType = entityType;
            DeclaringType = declaringType;
        }
    }
}
