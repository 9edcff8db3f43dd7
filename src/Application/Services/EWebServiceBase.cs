using BribeVik.Framework.Services;

namespace BribeVik.Framework.Application.Services
{
    /// <summary>
    /// Web 服务基类
    /// </summary>
    public abstract class EWebServiceBase : EServiceBase
    {
    }
}
