namespace BribeVik.Framework.Configuration.Startup
{
    /// <summary>
    /// 启动配置，由 IocManager 以单例注册
    /// </summary>
    public class EStartupConfiguration : IEStartupConfiguration
    {
    }
}
