namespace BribeVik.Framework.Background
{
    /// <summary>
    /// 后台任务管理器
    /// </summary>
    public interface IBackgroundJobManager
    {
        /// <summary>立即入队</summary>
        Task EnqueueAsync<TArgs>(TArgs args, CancellationToken cancellationToken = default);

        /// <summary>延迟入队</summary>
        Task EnqueueAsync<TArgs>(TArgs args, TimeSpan? delay, CancellationToken cancellationToken = default);

        /// <summary>启动工作线程</summary>
        Task StartAsync(CancellationToken cancellationToken = default);

        /// <summary>停机</summary>
        Task StopAsync();

        /// <summary>启动并等待所有工作线程结束</summary>
        Task RunUntilShutdownAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 后台任务：按参数类型 <typeparamref name="TArgs"/> 处理入队的任务。
    /// </summary>
    public interface IBackgroundJob<in TArgs>
    {
        /// <summary>执行任务</summary>
        Task ExecuteAsync(TArgs args, CancellationToken cancellationToken);
    }
}
