/*
 * Base repository in which derived classes supply GetAll, GetAllAsync, Get by id, Save, BatchSave
 * and Delete. Every other query, count, existence, paging and delete overload is built on top of
 * those. The Async variants here run the synchronous method and wrap its result in a completed
 * Task, so the caller is blocked until the work finishes unless a derived class overrides them.
 * The two protected helpers both read the current unit of work through UnitOfWorkManager for
 * derived write operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BribeVik.Framework.Domain.Entities;
using BribeVik.Framework.Domain.Uow;
using BribeVik.Framework.Services;
using BribeVik.Framework.Extensions;
using BribeVik.Framework.Config;

namespace BribeVik.Framework.Domain.Repositories;

/// <inheritdoc cref="IRepository{TEntity,TPrimaryKey}" />
public abstract class ERepositoryBase<TEntity, TPrimaryKey> : EServiceBase, IRepository<TEntity, TPrimaryKey>
    where TEntity : class, IEntity<TPrimaryKey>
{
    public abstract IQueryable<TEntity> GetAll();

    public abstract Task<IQueryable<TEntity>> GetAllAsync();
    public abstract TEntity Get(TPrimaryKey id);
    public abstract TEntity Save(TEntity entity, EEntitySaveMode mode);

    /// <summary>
    /// 批量保存实体数据。
    /// </summary>
    public abstract List<TEntity> BatchSave(List<TEntity> entities, EEntitySaveMode mode);

    public abstract void Delete(TEntity entity);

    /// <summary>
    /// Used to get a IQueryable that includes all entities from the repository.
    ///
    /// This method allows to specify <paramref name="propertySelectors"></paramref> to
    /// specify the included properties.
    ///
    /// Example. Item.GetAllIncluding( p=>p.Name, p=>p.tag );
    /// </summary>
    public virtual IQueryable<TEntity> GetAllIncluding(
        params Expression<Func<TEntity, object>>[] propertySelectors)
    {
        // The selectors are ignored in this base implementation, so the result is the plain GetAll
        // query unless a derived class overrides it.
        return GetAll();
    }

    public virtual Task<IQueryable<TEntity>> GetAllIncludingAsync(
        params Expression<Func<TEntity, object>>[] propertySelectors)
    {
        return GetAllAsync();
    }
  
    /// <summary>
    /// Returns the same query as GetAll here; any read-only behaviour comes only from a derived
    /// override.
    /// </summary>
    public virtual IQueryable<TEntity> GetAllReadOnly()
    {
        return GetAll();
    }

    public virtual Task<IQueryable<TEntity>> GetAllReadOnlyAsync()
    {
        return GetAllAsync();
    }

    public virtual List<TEntity> GetAllList()
    {
        return GetAll().ToList();
    }

    public virtual List<TEntity> GetAllList(Expression<Func<TEntity, bool>> predicate)
    {
        // The predicate is composed into the query before ToList, so filtering is part of the
        // query rather than a pass over a loaded list.
        return GetAll().Where(predicate).ToList();
    }

    public virtual Task<List<TEntity>> GetAllListAsync()
    {
        return Task.FromResult(GetAllList());
    }

    public virtual Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return Task.FromResult(GetAllList(predicate));
    }

    /// <summary>
    /// 按指定排序项升序/降序查找所有实体。
    /// </summary>
    /// <param name="sorts"></param>
    /// <returns></returns>
    public virtual List<TEntity> GetAllList(params ESortItem<TEntity>[] sorts)
    {
        // With no sort items, Apply returns the query unchanged, so the list comes back in the
        // source's order.
        return ESortItem<TEntity>.Apply(GetAll(), sorts).ToList();
    }

    /// <summary>
    /// 按指定排序项升序/降序查找所有实体。
    /// </summary>
    public virtual Task<List<TEntity>> GetAllListAsync(params ESortItem<TEntity>[] sorts)
    {
        return Task.FromResult(GetAllList(sorts));
    }

    /// <summary>
    /// 按条件查询全部实体，结果按 <paramref name="sorts"/> 指定的顺序（按顺序生成链式
    /// OrderBy）升序/降序排序。
    /// </summary>
    public virtual List<TEntity> GetAllList(Expression<Func<TEntity, bool>> predicate, params ESortItem<TEntity>[] sorts)
    {
        return ESortItem<TEntity>.Apply(GetAll().Where(predicate), sorts).ToList();
    }

    /// <summary>
    /// 按条件查询全部实体，并按 <paramref name="sorts"/> 升序/降序排序。
    /// </summary>
    public virtual Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate,
        params ESortItem<TEntity>[] sorts)
    {
        return Task.FromResult(GetAllList(predicate, sorts));
    }

    /// <summary>
    /// 获取实体分页查询
    /// </summary>
    /// <param name="predicate">查询条件</param>
    /// <param name="pageIndex">页码</param>
    /// <param name="pageSize">每页数量</param>
    /// <param name="sorts">排序项，未指定则不排序（按数据源顺序分页）。多个排序项按顺序生成
    /// 链式 OrderBy / ThenBy：第一个用 OrderBy/OrderByDescending，其后用
    /// ThenBy/ThenByDescending，因此前面的键优先，后面的作为次级排序键。</param>
    public virtual EPagedResult<TEntity> GetPagedList(Expression<Func<TEntity, bool>> predicate = null, int pageIndex = 1, int pageSize = 20, params ESortItem<TEntity>[] sorts)
    {
        var queryable = GetAll();
        if (predicate != null)
        {
            queryable = queryable.Where(predicate);
        }
        // Out-of-range input is corrected rather than rejected: a pageIndex of 0 or -3 becomes 1,
        // and a pageSize of 0 becomes 20.
        pageIndex = pageIndex < 1 ? 1 : pageIndex;
        pageSize = pageSize < 1 ? 20 : pageSize;
        // The total is counted on the filtered query before sorting or paging. When the total is
        // zero, the page query is skipped and an empty list is returned.
        var totalCount = queryable.Count();
        // Example: pageIndex 3 with pageSize 20 skips 40 rows and takes up to 20, so a total of 45
        // gives a page of 5 rows. A pageIndex past the last page gives an empty list, while
        // totalCount still reports the full count.
        var list = totalCount == 0
            ? new List<TEntity>()
            : ESortItem<TEntity>.Apply(queryable, sorts)
                .Skip((pageIndex - 1) * pageSize)
                .Take(pageSize)
                .ToList();
        return new EPagedResult<TEntity>(list, totalCount, pageIndex, pageSize);
    }
    public virtual Task<EPagedResult<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate = null, int pageIndex = 1, int pageSize = 20, params ESortItem<TEntity>[] sorts)
    {
        return Task.FromResult(GetPagedList(predicate, pageIndex, pageSize, sorts));
    }

    public virtual Task<TEntity> GetAsync(TPrimaryKey id)
    {
        return Task.FromResult(Get(id));
    }

    public virtual TEntity Get(Expression<Func<TEntity, bool>> predicate)
    {
        // FirstOrDefault on a class-constrained entity gives null when no entity matches.
        return GetAll().FirstOrDefault(predicate);
    }

    public virtual Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return Task.FromResult(Get(predicate));
    }

    public virtual TEntity Save(TEntity entity)
    {
        // EEntitySaveMode.Auto is the mode used whenever no mode is given, here and in BatchSave.
        return Save(entity, EEntitySaveMode.Auto);
    }

    public virtual Task<TEntity> SaveAsync(TEntity entity)
    {
        return Task.FromResult(Save(entity));
    }
    public virtual Task<TEntity> SaveAsync(TEntity entity, EEntitySaveMode mode)
    {
        return Task.FromResult(Save(entity, mode));
    }

    /// <summary>
    /// 批量保存实体数据。
    /// </summary>
    public virtual List<TEntity> BatchSave(List<TEntity> entities)
    {
        return BatchSave(entities, EEntitySaveMode.Auto);
    }
    /// <summary>
    /// 异步批量保存实体数据。
    /// </summary>
    public virtual Task<List<TEntity>> BatchSaveAsync(List<TEntity> entities)
    {
        return Task.FromResult(BatchSave(entities));
    }

    /// <summary>
    /// 异步批量保存实体数据。
    /// </summary>
    public virtual Task<List<TEntity>> BatchSaveAsync(List<TEntity> entities, EEntitySaveMode mode)
    {
        return Task.FromResult(BatchSave(entities, mode));
    }

    public virtual Task DeleteAsync(TEntity entity)
    {
        Delete(entity);
        return Task.CompletedTask;
    }

    /// <summary>写操作「变更跟踪 ≠ 落库」保护：当前不在任何工作单元里却发生写入时记一条警告。</summary>
    protected void WarnIfWriteWithoutUnitOfWork(string operation)
    {
        // The warning must be switched on through EAppSetting.UnitOfWork.WarnOnWriteWithoutUow. It
        // is skipped whenever a unit of work is current.
        if (!EAppSetting.UnitOfWork.WarnOnWriteWithoutUow)
        {
            return;
        }
        if (TryGetCurrentUnitOfWork() != null)
        {
            return;
        }

        Logger.Warn($"仓储 {GetType().Name}.{operation} 当前不在任何工作单元内：" +
                    "本次写入只挂变更跟踪、不会落库。若这是预期之外的，请确认调用方处于工作单元中；" +
                    "在 AfterCommit 处理器 / 后台任务里写库，请先 EUnitOfWorkScope.Begin() 并 Commit()。");
    }

    /// <summary>
    /// Returns null when there is no manager, no current unit of work, or reading Current throws.
    /// This way the warning and auto-save helpers never fail just because the unit-of-work lookup
    /// failed.
    /// </summary>
    private IActiveUnitOfWork TryGetCurrentUnitOfWork()
    {
        try
        {
            return UnitOfWorkManager?.Current;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>若当前在工作单元中且开启自动保存，则提交变更；否则不改变任何上下文设置。</summary>
    protected void SaveChangesIfAutoSaveEnabled()
    {
        var uow = TryGetCurrentUnitOfWork();
        // Both conditions must hold: there must be a current unit of work and
        // Options.AutoSaveChanges must be true. A null Options counts as false.
        if (uow != null && uow.Options?.AutoSaveChanges == true)
        {
            uow.SaveChanges();
        }
    }

    public virtual void Delete(TPrimaryKey id)
    {
        // Loads the entity through the derived Get before deleting it, so deleting by id always
        // costs a read.
        Delete(Get(id));
    }

    public virtual Task DeleteAsync(TPrimaryKey id)
    {
        Delete(id);
        return Task.CompletedTask;
    }

    public virtual void Delete(Expression<Func<TEntity, bool>> predicate)
    {
        // The matches are loaded into a list before deleting, so the loop does not enumerate the
        // live query while entities are removed. Each entity is deleted one at a time through
        // Delete(TEntity).
        foreach (var entity in GetAllList(predicate))
        {
            Delete(entity);
        }
    }

    public virtual Task DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        Delete(predicate);
        return Task.CompletedTask;
    }
    public virtual int Count()
    {
        return GetAll().Count();
    }

    public virtual Task<int> CountAsync()
    {
        return Task.FromResult(Count());
    }

    public virtual int Count(Expression<Func<TEntity, bool>> predicate)
    {
        return GetAll().Count(predicate);
    }

    public virtual Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return Task.FromResult(Count(predicate));
    }

    public virtual long LongCount()
    {
        return GetAll().LongCount();
    }

    public virtual Task<long> LongCountAsync()
    {
        return Task.FromResult(LongCount());
    }

    public virtual long LongCount(Expression<Func<TEntity, bool>> predicate)
    {
        return GetAll().LongCount(predicate);
    }

    public virtual Task<long> LongCountAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return Task.FromResult(LongCount(predicate));
    }
    public virtual bool Exists(Expression<Func<TEntity, bool>> predicate)
    {
        return GetAll().Any(predicate);
    }

    public virtual Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return Task.FromResult(Exists(predicate));
    }
    public virtual bool Exists(TPrimaryKey id)
    {
        // The id is turned into an expression tree, so the check stays a query over GetAll rather
        // than loading the entity.
        return Exists(CreateEqualityExpressionForId(id));
    }
    public virtual Task<bool> ExistsAsync(TPrimaryKey id)
    {
        return Task.FromResult(Exists(id));
    }

    protected virtual Expression<Func<TEntity, bool>> CreateEqualityExpressionForId(TPrimaryKey id)
    {
        // The key property is found through its KeyAttribute, so this throws EException for an
        // entity type without one.
        var propName = EntityHelper.GetPrimaryKeyName(typeof(TEntity));

        var lambdaParam = Expression.Parameter(typeof(TEntity), "e");
        var member = Expression.PropertyOrField(lambdaParam, propName);
        // Builds e => e.Key == id, for example e => e.Id == 42 for an int key named Id. The
        // constant is typed as the member's type so both operands of Equal match.
        var lambdaBody = Expression.Equal(
            member,
            Expression.Constant(id, member.Type)
        );

        return Expression.Lambda<Func<TEntity, bool>>(lambdaBody, lambdaParam);
    }
}
