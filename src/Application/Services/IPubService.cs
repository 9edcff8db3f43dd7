namespace BribeVik.Framework.Application.Services
{
    /// <summary>
    /// 开放服务标记接口
    /// </summary>
    public interface IPubService
    {
    }
}
