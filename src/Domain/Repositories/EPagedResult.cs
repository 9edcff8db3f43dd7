/*
 * Holds one page of results together with the total match count and the page index and size that
 * produced it. It stores the given values and computes nothing, so page numbering follows the
 * caller; the repository's paging methods default to page 1 of 20.
 */
namespace BribeVik.Framework.Domain.Repositories
{
    /// <summary>
    /// 分页结果
    /// </summary>
    public class EPagedResult<T>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EPagedResult(List<T> items, int totalCount, int pageIndex, int pageSize)
        {
            Items = items;
            TotalCount = totalCount;
            PageIndex = pageIndex;
            PageSize = pageSize;
        }

        /// <summary>本页数据</summary>
        public List<T> Items { get; }

        /// <summary>符合条件的总数</summary>
        public int TotalCount { get; }

        /// <summary>页码</summary>
        public int PageIndex { get; }

        /// <summary>每页数量</summary>
        public int PageSize { get; }
    }
}
