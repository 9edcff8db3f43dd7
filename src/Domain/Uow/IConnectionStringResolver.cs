namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 连接串解析
    /// </summary>
    public interface IConnectionStringResolver
    {
        /// <summary>解析连接串</summary>
        string GetNameOrConnectionString(ConnectionStringResolveArgs args);

        /// <summary>解析连接串</summary>
        Task<string> GetNameOrConnectionStringAsync(ConnectionStringResolveArgs args);
    }
}
