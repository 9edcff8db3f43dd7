/*
 * Creates entities and sets their state through IEntityState.DataRowState. Create builds an
 * instance from a compiled parameterless constructor cached per type, runs the optional
 * initializer, then sets the state to Added. MarkAsNew and MarkAsExisting only change the state of
 * an entity that was built elsewhere.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace BribeVik.Framework.Domain.Entities;

/// <summary>
/// 实体工厂：创建新实体行（<see cref="IEntityState.DataRowState"/> 标记为 <see cref="System.Data.DataRowState.Added"/>）。
/// 构造委托按实体类型一次性编译并缓存，避免每次
/// <c>new</c> 都经反射调用构造函数；实体必须具有公共无参构造函数。
/// </summary>
public static class EntityFactory
{
    /// <summary>
    /// Keyed by entity type. Under concurrent first use, GetOrAdd may run CompileConstructor more
    /// than once, but only one delegate is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Func<object>> ConstructorCache = new();

    /// <summary>创建一个标记为新行（<see cref="System.Data.DataRowState.Added"/>）的实体。</summary>
    public static TEntity Create<TEntity>()
        where TEntity : class, IEntityState
    {
        return Create<TEntity>(null);
    }

    /// <summary>
    /// 创建一个标记为新行（<see cref="System.Data.DataRowState.Added"/>）的实体，并可通过
    /// <paramref name="initialize"/> 写入初始属性。
    /// </summary>
    public static TEntity Create<TEntity>(Action<TEntity> initialize)
        where TEntity : class, IEntityState
    {
        var factory = ConstructorCache.GetOrAdd(typeof(TEntity), CompileConstructor);
        var entity = (TEntity)factory();
        // The initializer runs before the state is set, so any DataRowState it writes is
        // overwritten with Added.
        initialize?.Invoke(entity);
        entity.DataRowState = System.Data.DataRowState.Added;
        return entity;
    }

    /// <summary>批量创建多个新实体行。</summary>
    public static List<TEntity> CreateMany<TEntity>(int count)
        where TEntity : class, IEntityState
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, "创建数量不能为负数。");
        }

        // Count has been checked as non-negative, so it is a valid initial capacity; a count of
        // zero returns an empty list.
        var entities = new List<TEntity>(count);
        for (var i = 0; i < count; i++)
        {
            entities.Add(Create<TEntity>());
        }

        return entities;
    }

    /// <summary>
    /// 将现有实体标记为新行（<see cref="System.Data.DataRowState.Added"/>），例如反序列化之后使用；
    /// 新实体通常经 <see cref="Create{TEntity}()"/> 取得。
    /// </summary>
    public static TEntity MarkAsNew<TEntity>(TEntity entity)
        where TEntity : class, IEntityState
    {
        if (entity is null)
        {
            throw new ArgumentNullException(nameof(entity));
        }

        entity.DataRowState = System.Data.DataRowState.Added;
        return entity;
    }

    /// <summary>将现有实体标记为已存在且未修改行（<see cref="System.Data.DataRowState.Unchanged"/>）。</summary>
    public static TEntity MarkAsExisting<TEntity>(TEntity entity)
        where TEntity : class, IEntityState
    {
        if (entity is null)
        {
            throw new ArgumentNullException(nameof(entity));
        }

        entity.DataRowState = System.Data.DataRowState.Unchanged;
        return entity;
    }

    /// <summary>编译实体的公共无参构造函数，编译一次后缓存。</summary>
    private static Func<object> CompileConstructor(Type entityType)
    {
        // Only a public instance constructor with no parameters qualifies. A type with only
        // parameterised or non-public constructors throws EException on its first Create, nothing
        // is cached, and every later call fails the same way.
        var constructor = entityType.GetConstructor(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
            binder: null, System.Type.EmptyTypes, modifiers: null);
        if (constructor == null)
        {
            throw new EException(
                $"无法创建 {entityType.FullName} 的实例：EntityFactory 要求实体具有公共无参构造函数。" +
                "若该类型只能通过带参构造函数创建，请直接调用它的构造函数，再用 EntityFactory.MarkAsNew 标记为新行。");
        }

        // The new instance is cast to object to fit the Func<object> signature. The compiled
        // delegate then creates instances without reflection on each call.
        var newExpression = Expression.New(constructor);
        var convert = Expression.Convert(newExpression, typeof(object));
        var lambda = Expression.Lambda<Func<object>>(convert);
        return lambda.Compile();
    }
}
