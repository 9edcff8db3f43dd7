namespace BribeVik.Framework.Domain.Repositories
{
    /// <summary>
    /// 实体保存方式
    /// </summary>
    public enum EEntitySaveMode
    {
        /// <summary>按实体行状态自动判断</summary>
        Auto
    }

    /// <summary>
    /// 排序方向
    /// </summary>
    public enum ESortDirection
    {
        /// <summary>升序</summary>
        Ascending,

        /// <summary>降序</summary>
        Descending
    }
}
