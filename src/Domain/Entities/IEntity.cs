using System.Data;

namespace BribeVik.Framework.Domain.Entities
{
    /// <summary>
    /// 实体标记接口；主键为标注 [Key] 的属性。
    /// </summary>
    /// <typeparam name="TPrimaryKey">主键类型</typeparam>
    public interface IEntity<TPrimaryKey>
    {
    }

    /// <summary>
    /// 以 <see cref="Guid"/> 为主键的实体
    /// </summary>
    public interface IEntity : IEntity<Guid>
    {
    }

    /// <summary>
    /// 实体行状态
    /// </summary>
    public interface IEntityState
    {
        /// <summary>
        /// 实体行状态
        /// </summary>
        DataRowState DataRowState { get; set; }
    }
}
