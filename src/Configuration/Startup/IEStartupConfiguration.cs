namespace BribeVik.Framework.Configuration.Startup
{
    /// <summary>
    /// 启动配置
    /// </summary>
    public interface IEStartupConfiguration
    {
    }
}
