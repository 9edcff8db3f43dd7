namespace BribeVik.Framework.Application.Services.Contract.Dtos
{
    /// <summary>
    /// 程序-分页条件
    /// </summary>
    public class PageConditionDto
    {
        /// <summary>
        /// 分页请求后要返回的记录数量。
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// 要返回的页码（默认 1）。 
        /// </summary>
        public int PageIndex { get; set; } = 1;
    }
}
