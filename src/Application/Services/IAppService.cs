namespace BribeVik.Framework.Application.Services
{
    /// <summary>
    /// 应用服务标记接口
    /// </summary>
    public interface IAppService
    {
    }
}
