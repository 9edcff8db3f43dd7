namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 工作单元重试策略
    /// </summary>
    public interface IUnitOfWorkRetryPolicy
    {
        /// <summary>
        /// 第 <paramref name="failedAttempt"/> 次尝试因 <paramref name="exception"/> 失败后是否重试。
        /// </summary>
        bool ShouldRetry(Exception exception, int failedAttempt);
    }
}
