using System.Linq.Expressions;
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.Domain.Repositories
{
    /// <summary>
    /// 仓储：实体的查询、保存与删除。
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <typeparam name="TPrimaryKey">主键类型</typeparam>
    public interface IRepository<TEntity, TPrimaryKey> where TEntity : class, IEntity<TPrimaryKey>
    {
        /// <summary>全部实体的查询</summary>
        IQueryable<TEntity> GetAll();

        /// <summary>全部实体的查询</summary>
        Task<IQueryable<TEntity>> GetAllAsync();

        /// <summary>包含指定导航属性的查询</summary>
        IQueryable<TEntity> GetAllIncluding(params Expression<Func<TEntity, object>>[] propertySelectors);

        /// <summary>包含指定导航属性的查询</summary>
        Task<IQueryable<TEntity>> GetAllIncludingAsync(params Expression<Func<TEntity, object>>[] propertySelectors);

        /// <summary>只读查询</summary>
        IQueryable<TEntity> GetAllReadOnly();

        /// <summary>只读查询</summary>
        Task<IQueryable<TEntity>> GetAllReadOnlyAsync();

        /// <summary>全部实体</summary>
        List<TEntity> GetAllList();

        /// <summary>符合条件的实体</summary>
        List<TEntity> GetAllList(Expression<Func<TEntity, bool>> predicate);

        /// <summary>全部实体</summary>
        Task<List<TEntity>> GetAllListAsync();

        /// <summary>符合条件的实体</summary>
        Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>按排序项排序的全部实体</summary>
        List<TEntity> GetAllList(params ESortItem<TEntity>[] sorts);

        /// <summary>按排序项排序的全部实体</summary>
        Task<List<TEntity>> GetAllListAsync(params ESortItem<TEntity>[] sorts);

        /// <summary>按排序项排序的符合条件的实体</summary>
        List<TEntity> GetAllList(Expression<Func<TEntity, bool>> predicate, params ESortItem<TEntity>[] sorts);

        /// <summary>按排序项排序的符合条件的实体</summary>
        Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate, params ESortItem<TEntity>[] sorts);

        /// <summary>分页查询</summary>
        EPagedResult<TEntity> GetPagedList(Expression<Func<TEntity, bool>> predicate = null, int pageIndex = 1, int pageSize = 20, params ESortItem<TEntity>[] sorts);

        /// <summary>分页查询</summary>
        Task<EPagedResult<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate = null, int pageIndex = 1, int pageSize = 20, params ESortItem<TEntity>[] sorts);

        /// <summary>按主键取实体</summary>
        TEntity Get(TPrimaryKey id);

        /// <summary>按主键取实体</summary>
        Task<TEntity> GetAsync(TPrimaryKey id);

        /// <summary>取第一个符合条件的实体，没有时为 null</summary>
        TEntity Get(Expression<Func<TEntity, bool>> predicate);

        /// <summary>取第一个符合条件的实体，没有时为 null</summary>
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>保存实体</summary>
        TEntity Save(TEntity entity);

        /// <summary>按保存方式保存实体</summary>
        TEntity Save(TEntity entity, EEntitySaveMode mode);

        /// <summary>保存实体</summary>
        Task<TEntity> SaveAsync(TEntity entity);

        /// <summary>按保存方式保存实体</summary>
        Task<TEntity> SaveAsync(TEntity entity, EEntitySaveMode mode);

        /// <summary>批量保存实体</summary>
        List<TEntity> BatchSave(List<TEntity> entities);

        /// <summary>按保存方式批量保存实体</summary>
        List<TEntity> BatchSave(List<TEntity> entities, EEntitySaveMode mode);

        /// <summary>批量保存实体</summary>
        Task<List<TEntity>> BatchSaveAsync(List<TEntity> entities);

        /// <summary>按保存方式批量保存实体</summary>
        Task<List<TEntity>> BatchSaveAsync(List<TEntity> entities, EEntitySaveMode mode);

        /// <summary>删除实体</summary>
        void Delete(TEntity entity);

        /// <summary>删除实体</summary>
        Task DeleteAsync(TEntity entity);

        /// <summary>按主键删除实体</summary>
        void Delete(TPrimaryKey id);

        /// <summary>按主键删除实体</summary>
        Task DeleteAsync(TPrimaryKey id);

        /// <summary>删除符合条件的实体</summary>
        void Delete(Expression<Func<TEntity, bool>> predicate);

        /// <summary>删除符合条件的实体</summary>
        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>实体数量</summary>
        int Count();

        /// <summary>实体数量</summary>
        Task<int> CountAsync();

        /// <summary>符合条件的实体数量</summary>
        int Count(Expression<Func<TEntity, bool>> predicate);

        /// <summary>符合条件的实体数量</summary>
        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>实体数量</summary>
        long LongCount();

        /// <summary>实体数量</summary>
        Task<long> LongCountAsync();

        /// <summary>符合条件的实体数量</summary>
        long LongCount(Expression<Func<TEntity, bool>> predicate);

        /// <summary>符合条件的实体数量</summary>
        Task<long> LongCountAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>是否存在符合条件的实体</summary>
        bool Exists(Expression<Func<TEntity, bool>> predicate);

        /// <summary>是否存在符合条件的实体</summary>
        Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>是否存在该主键的实体</summary>
        bool Exists(TPrimaryKey id);

        /// <summary>是否存在该主键的实体</summary>
        Task<bool> ExistsAsync(TPrimaryKey id);
    }
}
