namespace BribeVik.Framework.Application.Contracts.Base
{
    /// <summary>
    /// 请求契约基类
    /// </summary>
    public class EBaseRequestType
    {
    }
}
