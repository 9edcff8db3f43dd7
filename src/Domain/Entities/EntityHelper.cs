/*
 * Reflection helpers for entities. IsEntity and GetPrimaryKeyType look for the IEntity<>
 * interface, while the key property is found through an attribute named KeyAttribute.
 * GetPrimaryKeyValue combines both lookups and reads the key through
 * ReflectionHelper.GetValueByPath. HasDefaultPrimaryKey passes that value to
 * IsDefaultPrimaryKeyValue to tell whether an entity is new.
 */
using System;
using System.Linq;
using System.Reflection;
using BribeVik.Framework.Reflection;

namespace BribeVik.Framework.Domain.Entities
{
    /// <summary>
    /// 数据实体统一工具类
    /// </summary>
    public static class EntityHelper
    {
        /// <summary>
        /// 用于检测某一类型是否为<see cref="IEntity{TPrimaryKey}" />类型实体
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsEntity(Type type)
        {
            return ReflectionHelper.IsAssignableToGenericType(type, typeof(IEntity<>));
        }

        /// <summary>
        /// 获取实体类型的主键类型
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        public static Type GetPrimaryKeyType<TEntity>()
        {
            return GetPrimaryKeyType(typeof(TEntity));
        }

        /// <summary>
        /// 获取实体类型的主键类型
        /// </summary>
        /// <param name="entityType">实体类型</param>
        public static Type GetPrimaryKeyType(Type entityType)
        {
            // Scans the implemented interfaces and returns the type argument of the first closed
            // IEntity<>; for a class derived from Entity, that argument is Guid.
            foreach (var interfaceType in entityType.GetTypeInfo().GetInterfaces())
            {
                if (!interfaceType.GetTypeInfo().IsGenericType)
                {
                    continue;
                }

                if (interfaceType.GetGenericTypeDefinition() == typeof(IEntity<>))
                {
                    return interfaceType.GenericTypeArguments[0];
                }
            }

            throw new EException("Can not find primary key type of given entity type: " + entityType +
                                ". Be sure that this entity type implements IEntity<TPrimaryKey> interface");
        }

        /// <summary>
        /// 获取主键列名
        /// </summary>
        /// <returns></returns>
        public static string GetPrimaryKeyName(Type entityType)
        {
            foreach (var item in entityType.GetProperties())
            {
                // The attribute is matched by its simple type name, so any attribute class named
                // KeyAttribute counts, including the DataAnnotations one. The first matching
                // property in GetProperties order is returned.
                var attribute = item.CustomAttributes.FirstOrDefault(d => d.AttributeType.Name == "KeyAttribute");
                if (attribute != null)
                {
                    return item.Name;
                }
            }

            throw new EException("Can not find primary key name of given entity type: " + entityType +
                                ". Be sure that this entity type defined PrimaryKey");
        }

        /// <summary>
        /// 获取实体的主键
        /// </summary>
        /// <param name="entity">实体</param>
        /// <returns>返回实体的主键</returns>
        public static object GetPrimaryKeyValue(object entity)
        {
            // Types that do not implement IEntity<> are rejected before the key property is looked
            // up. The key property must also carry KeyAttribute, or GetPrimaryKeyName throws.
            if (!ReflectionHelper.IsAssignableToGenericType(entity.GetType(), typeof(IEntity<>)))
            {
                throw new EException(entity.GetType() + " is not an Entity !");
            }

            var keyName = GetPrimaryKeyName(entity.GetType());
            return ReflectionHelper.GetValueByPath(entity, entity.GetType(), keyName);
        }
        
        /// <summary>
        /// 设置实体的主键
        /// </summary>
        /// <param name="entity">实体</param>
        /// <param name="value">主键值</param>
        public static void SetPrimaryKeyValue(object entity, object value)
        {
            // Unlike GetPrimaryKeyName, this loop does not stop at the first match. Every property
            // marked KeyAttribute receives the same value, and a type with no such property is
            // left unchanged without an error.
            foreach (var item in entity.GetType().GetProperties())
            {
                var attribute = item.CustomAttributes.FirstOrDefault(d => d.AttributeType.Name == "KeyAttribute");
                if (attribute != null)
                {
                    item.SetValue(entity, value);
                }
            }
        }
        
        /// <summary>
        /// 获取实体的主键
        /// </summary>
        /// <param name="entity">实体</param>
        /// <returns>返回实体的主键</returns>
        public static T GetPrimaryKeyValue<T>(object entity)
        {
            if (!ReflectionHelper.IsAssignableToGenericType(entity.GetType(), typeof(IEntity<>)))
            {
                throw new EException(entity.GetType() + " is not an Entity !");
            }

            var keyName = GetPrimaryKeyName(entity.GetType());
            // The boxed key is cast directly to T, so T must match the property's exact type; for
            // example, an int key read as long throws InvalidCastException.
            return (T)ReflectionHelper.GetValueByPath(entity, entity.GetType(), keyName);
        }
        /// <summary>
        /// 判断主键值是否为默认值（即该实体是否为新实体）。
        /// <para>数值主键（int/long/Guid 等）：当值为类型默认值（0、null、Guid.Empty）时视为新实体；</para>
        /// <para>String 主键：当值为 null、空字符串或仅含空白时视为新实体。</para>
        /// </summary>
        /// <param name="value">主键值</param>
        /// <returns>值为默认值（新实体）时返回 true，否则返回 false。</returns>
        public static bool IsDefaultPrimaryKeyValue(object value)
        {
            // Matches on the runtime type of the boxed value. For example, 0L, Guid.Empty and "  "
            // give true, 5 gives false, and a bool or any type not listed, such as a char or an
            // enum, gives false.
            return value switch
            {
                null => true,
                Guid guid => guid == Guid.Empty,
                string str => string.IsNullOrWhiteSpace(str),
                bool b => false,
                byte b => b == 0,
                sbyte b => b == 0,
                short b => b == 0,
                ushort b => b == 0,
                int b => b == 0,
                uint b => b == 0,
                long b => b == 0,
                ulong b => b == 0,
                decimal d => d == decimal.Zero,
                double d => d == 0d,
                float f => f == 0f,
                _ => false
            };
        }

        /// <summary>
        /// 判断实体是否为新实体（主键值为默认值）。
        /// </summary>
        /// <param name="entity">实体。</param>
        /// <returns>主键值为默认值（新实体）时返回 true，否则返回 false。</returns>
        public static bool HasDefaultPrimaryKey(object entity)
        {
            // Throws in the same cases as GetPrimaryKeyValue: the entity is not an IEntity<>, or
            // it has no KeyAttribute property.
            return IsDefaultPrimaryKeyValue(GetPrimaryKeyValue(entity));
        }
    }
}
