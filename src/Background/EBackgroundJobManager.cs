/*
 * Nothing runs until StartAsync is called; items enqueued earlier wait in the channel.
 * EnqueueAsync captures the ambient context into a JobItem and writes it straight away or after a
 * delay, StartAsync launches the worker loops, and each item is dispatched by its arguments'
 * runtime type. One stop token is shared by delayed enqueues, workers, running jobs and retry
 * waits. StopAsync completes the channel and cancels that token, and Dispose calls StopAsync
 * before releasing it, so a stopped manager does not run jobs again.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Channels;
using Castle.Core.Logging;
using BribeVik.Framework.Contexts;
using BribeVik.Framework.Dependency;
using Microsoft.AspNetCore.Http;

namespace BribeVik.Framework.Background
{
    /// <summary>
    /// 进程内后台任务管理器实现。
    /// - 入队的任务写入无界通道，由若干工作线程消费；
    /// - 每次执行都开启独立的 EAmbientIocScope，并恢复入队时的应用上下文快照；
    /// - 失败按间隔递增重试；停机时丢弃未执行的任务，并在截止期内等待进行中的任务；
    /// - 仅限进程内，无持久化。
    /// </summary>
    public class EBackgroundJobManager : IBackgroundJobManager, IDisposable
    {
        /// <summary>
        /// Shared by all workers; jobs are resolved and released through it on every attempt.
        /// </summary>
        private readonly IIocResolver _iocResolver;
        private readonly EBackgroundJobOptions _options;

        public ILogger Logger { get; set; } = NullLogger.Instance;
        /// <summary>
        /// Unbounded, so TryWrite succeeds until StopAsync completes the writer; afterwards
        /// TryWrite returns false and the item is not queued, with no error to the caller.
        /// </summary>
        private readonly Channel<JobItem> _channel = Channel.CreateUnbounded<JobItem>();
        /// <summary>
        /// Cancelled once and never replaced, so even a restarted manager's workers stop
        /// immediately.
        /// </summary>
        private readonly CancellationTokenSource _stopCts = new CancellationTokenSource();
        /// <summary>
        /// One registration per StartAsync call with a cancellable token, kept so Dispose can
        /// detach them.
        /// </summary>
        private readonly ConcurrentBag<CancellationTokenRegistration> _stopRegistrations = new ConcurrentBag<CancellationTokenRegistration>();

        private Task? _workersTask;                              // 所有工作线程的合并任务
        private int _started;                                    // Interlocked 标记，多次启动只生效一次

        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before stopping so a repeated Dispose returns at once.
            _disposed = true;
            try
            {
                // 先走停机流程，_stopCts 由下方 finally 释放。
                StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error("后台任务管理器 Dispose 收尾时出现异常（继续释放）。", ex);
            }
            finally
            {
                // 先解除与调用方令牌的关联，再释放 _stopCts
                foreach (var registration in _stopRegistrations)
                    registration.Dispose();
                // Disposed last, after the registrations that could still call Cancel on it are
                // gone.
                _stopCts.Dispose();
            }
        }

        public EBackgroundJobManager(
            IIocResolver? iocResolver = null,
            EBackgroundJobOptions? options = null)
        {
            // 无 IoC 传入时使用 NullIocResolver
            _iocResolver = iocResolver ?? NullIocResolver.Instance;
            _options = options ?? new EBackgroundJobOptions();
        }

        public Task EnqueueAsync<TArgs>(TArgs args, CancellationToken cancellationToken = default)
        {
            return EnqueueAsync(args, null, cancellationToken);
        }

        public Task EnqueueAsync<TArgs>(TArgs args, TimeSpan? delay, CancellationToken cancellationToken = default)
        {
            // Null is refused because dispatch needs args.GetType() to pick the job type.
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            // 入队时捕获当前应用上下文快照，供工作线程恢复
            var item = new JobItem(typeof(TArgs), args, SnapshotContext(), DateTime.Now);

            // Only a positive delay defers. The deferred item sits outside the channel, so
            // StopAsync does not count it as discarded; the stop token ends its wait.
            if (delay.HasValue && delay.Value > TimeSpan.Zero)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The wait listens only to the stop token, not the caller's token.
                        await Task.Delay(delay.Value, _stopCts.Token);
                        _channel.Writer.TryWrite(item);
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Warn($"延迟任务被停机取消：job={typeof(TArgs).Name}, delay={delay.Value}");
                    }
                });
            }
            else
            {
                _channel.Writer.TryWrite(item);
            }

            Logger.Debug($"后台任务已入队：args={typeof(TArgs).Name}, delay={delay?.ToString() ?? "立即"}");
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.CanBeCanceled)
            {
                // Registered before the started check, so a token passed to any StartAsync call
                // can trigger shutdown, not just the first.
                _stopRegistrations.Add(cancellationToken.Register(() => _stopCts.Cancel()));
            }

            // 仅首次调用真正拉起工作线程
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return Task.CompletedTask;

            // A WorkerCount of 0 or below becomes 1.
            var count = Math.Max(1, _options.WorkerCount);
            Logger.Debug(
                $"后台任务管理器启动：workers={count}, " +
                $"retry={_options.MaxRetryCount}, baseDelay={_options.RetryBaseDelay}");

            // All workers read one channel, so each item goes to exactly one worker and at most
            // WorkerCount jobs run at once.
            _workersTask = Task.WhenAll(
                Enumerable.Range(0, count).Select(i => RunWorkerAsync(i, _stopCts.Token)).ToArray());

            return Task.CompletedTask;
        }

        /// <summary>
        /// 启动并等待所有工作线程结束 —— 供宿主前台运行模式使用。
        /// </summary>
        public async Task RunUntilShutdownAsync(CancellationToken cancellationToken = default)
        {
            await StartAsync(cancellationToken).ConfigureAwait(false);
            // Null when a concurrent StartAsync has set the flag but not yet assigned the task.
            if (_workersTask == null)
                return;
            await _workersTask.ConfigureAwait(false);
        }

        /// <summary>
        /// 触发停机：关闭入队、丢弃未执行的任务，并最长等待 ShutdownGracePeriod 让进行中的任务收尾。
        /// 超时后直接返回。
        /// </summary>
        public async Task StopAsync()
        {
            // Reset to 0 so a later StartAsync passes the started check, though the stop token is
            // already cancelled.
            var wasRunning = Interlocked.Exchange(ref _started, 0) == 1;

            // 关闭写入侧，阻止新任务入队
            _channel.Writer.TryComplete();

            // 丢弃尚未执行的任务；正在执行的任务等待截止期
            var abandoned = 0;
            // Items already taken by a worker are not in the channel, so only jobs not yet started
            // are counted.
            while (_channel.Reader.TryRead(out var drained))
            {
                abandoned++;
                Logger.Warn(
                    $"停机丢弃未执行的后台任务：args={drained.ArgsType.Name}, " +
                    $"enqueuedAt={drained.EnqueuedAt:yyyy-MM-dd HH:mm:ss}");
            }

            // If never started, queued items are dropped but the stop token stays uncancelled, so
            // pending delayed enqueues finish their wait and then fail to write.
            if (wasRunning)
            {
                _stopCts.Cancel();
                if (_workersTask != null)
                {
                    try
                    {
                        // WhenAny does not throw for a faulted worker task and returns after
                        // whichever finishes first; a job still running after the grace period
                        // keeps running.
                        await Task.WhenAny(
                             _workersTask,
                             Task.Delay(_options.ShutdownGracePeriod));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("等待后台任务收尾时出现异常（继续停机）。", ex);
                    }
                }
            }

            Logger.Debug($"后台任务管理器已停止：丢弃未执行任务 {abandoned} 个。");
        }

        #region 工作线程

        private async Task RunWorkerAsync(int workerIndex, CancellationToken cancellationToken)
        {
            try
            {
                // Ends normally once the channel is completed and empty, and throws
                // OperationCanceledException when the stop token fires while waiting.
                await foreach (var item in _channel.Reader.ReadAllAsync(cancellationToken))
                {
                    // Awaited in turn, so each worker runs one job at a time.
                    await ExecuteWithRetryAsync(item, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // 等待新任务阻塞期间收到停机信号 - 正常停机路径
            }
            catch (Exception ex)
            {
                Logger.Error($"后台任务工作线程 {workerIndex} 异常退出。", ex);
            }
        }

        /// <summary>
        /// 执行单个任务，失败按「间隔递增」重试。
        /// 每次尝试都开一个全新的 EAmbientIocScope，并恢复入队时的上下文快照，
        /// 避免任务解析出的对象混入调用方的作用域。
        /// </summary>
        private async Task ExecuteWithRetryAsync(JobItem item, CancellationToken cancellationToken)
        {
            // With defaults (MaxRetryCount 2, base 10 s): attempt 1 fails and waits 10 s, attempt
            // 2 fails and waits 20 s, attempt 3 fails and 3 > 2 ends it, so a job runs at most
            // three times.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // A fresh scope per attempt keeps a retry from reusing objects resolved by a
                    // failed attempt; a null restore scope is paired with EmptyDisposable so the
                    // using always has an object.
                    using (EAmbientIocScope.Begin())
                    using (RestoreContext(item.Context) ?? EmptyDisposable.Instance)
                    {
                        await DispatchExecution(_iocResolver, item.Args, cancellationToken);
                        break;
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only cancellation by the stop token ends the job; an
                    // OperationCanceledException raised for another reason counts as a failure and
                    // is retried.
                    Logger.Warn($"后台任务因停机中断：args={item.ArgsType.Name}。");
                    break;           // 停机时直接返回，不再重试
                }
                catch (Exception ex)
                {
                    if (attempt > _options.MaxRetryCount)
                    {
                        Logger.Error(
                            $"后台任务重试 {attempt - 1} 次后仍失败，放弃：args={item.ArgsType.Name}",
                            ex);
                        return;
                    }

                    var delay = TimeSpan.FromTicks(_options.RetryBaseDelay.Ticks * attempt);
                    Logger.Warn(
                        $"后台任务第 {attempt} 次执行失败，{delay.TotalSeconds:0.#}s 后重试：" +
                        $"args={item.ArgsType.Name}",
                        ex);
                    // This wait is outside the try, so a stop during backoff throws out of this
                    // method and ends the worker through RunWorkerAsync's handler.
                    await Task.Delay(delay, cancellationToken);
                }
            }
        }

        /// <summary>
        /// 解析所有 IBackgroundJob&lt;TArgs&gt; 实现并依次执行，结束后逐个释放；没有实现时抛出异常。
        /// </summary>
        private static async Task ExecuteCoreAsync<TArgs>(
            IIocResolver iocResolver,
            object args,
            CancellationToken cancellationToken)
        {
            // Resolved again on every attempt, so after a failure the jobs that already succeeded
            // run again.
            var jobs = iocResolver.ResolveAll<IBackgroundJob<TArgs>>();
            try
            {
                // The first job to throw stops the rest for this attempt.
                foreach (var job in jobs)
                {
                    await job.ExecuteAsync(
                        (TArgs)args,
                        cancellationToken);
                }

                // Inside the try, so a type with no registered job counts as a failure and is
                // retried before being dropped.
                if (jobs.Length == 0)
                {
                    throw new EException(
                        "没有找到 IBackgroundJob<" + typeof(TArgs).FullName + "> 的已注册实现 —— 任务已入队但无人消费。请确认任务类是 public 顶层类、且实现了正确的参数类型。");
                }
            }
            finally
            {
                // Each resolved job is released whether the attempt succeeded or threw.
                foreach (var job in jobs)
                {
                    iocResolver.Release(job);
                }
            }
        }

        /// <summary>运行期泛型调度：按参数的实际类型实例化 ExecuteCoreAsync&lt;TArgs&gt; 并调用</summary>
        private static Task DispatchExecution(
            IIocResolver iocResolver,
            object args,
            CancellationToken cancellationToken)
        {
            // The generic argument is the runtime type of args, so arguments of a derived type
            // resolve jobs for that derived type, not for the enqueued TArgs.
            return (Task)typeof(EBackgroundJobManager)
                     .GetMethod(nameof(ExecuteCoreAsync), BindingFlags.Static | BindingFlags.NonPublic)!
                     .MakeGenericMethod(args.GetType())
                     .Invoke(null, new object[]
                     {
                         iocResolver,
                         args,
                         cancellationToken
                     })!;
        }

        #endregion

        #region 作用域恢复

        /// <summary>
        /// 入队时复制当前应用上下文，工作线程执行时据此恢复；无上下文时返回 null。
        /// </summary>
        private static EApplicationContext? SnapshotContext()
        {
            var context = EApplicationContext.Current;
            if (context == null)
                return null;

            var clone = new EApplicationContext
            {
                TraceId = context.TraceId,
                UserId = context.UserId,
                UserName = context.UserName,
                TenantId = context.TenantId,
                ClientIp = context.ClientIp
            };
            // The clone gets its own entries, so later changes to the caller's Items do not reach
            // the job, though reference-type values are shared.
            foreach (var item in context.Items)
            {
                clone.Items[item.Key] = item.Value;
            }
            return clone;
        }

        /// <summary>在工作线程开 scope，并把快照逐项复制进 scope 的 context；快照为 null 时不恢复。</summary>
        private static IDisposable? RestoreContext(EApplicationContext? snapshot)
        {
            if (snapshot == null)
                return null;

            // The returned scope is ended by the using in ExecuteWithRetryAsync after the attempt
            // completes.
            return EApplicationContext.BeginScope(
                (EApplicationContext ctx) =>
                {
                    ctx.TraceId = snapshot.TraceId;
                    ctx.UserId = snapshot.UserId;
                    ctx.UserName = snapshot.UserName;
                    ctx.TenantId = snapshot.TenantId;
                    ctx.ClientIp = snapshot.ClientIp;
                    foreach (var item in snapshot.Items)
                    {
                        ctx.Items[item.Key] = item.Value;
                    }
                }
            );
        }

        private sealed class EmptyDisposable : IDisposable
        {
            public static readonly EmptyDisposable Instance = new EmptyDisposable();
            public void Dispose()
            {
            }
        }

        #endregion

        #region 队列条目

        /// <summary>
        /// Immutable queue entry; ArgsType is the enqueue-time TArgs and appears only in log
        /// messages.
        /// </summary>
        private sealed class JobItem
        {
            public JobItem(Type argsType, object args, EApplicationContext? context, DateTime enqueuedAt)
            {
                ArgsType = argsType;
                Args = args;
                Context = context;
                EnqueuedAt = enqueuedAt;
            }

            public Type ArgsType { get; }
            public object Args { get; }
            public EApplicationContext? Context { get; }
            public DateTime EnqueuedAt { get; }
        }

        #endregion
    }

    #region 配置

    /// <summary>
    /// 后台任务管理器配置。需要改值时在构造管理器时传入即可。
    /// </summary>
    public class EBackgroundJobOptions
    {
        /// <summary>工作线程数（默认 1，最少 1）。</summary>
        public int WorkerCount { get; set; } = 1;

        /// <summary>最大重试次数（不包含首次执行）。0 = 不重试。</summary>
        public int MaxRetryCount { get; set; } = 2;

        /// <summary>重试间隔 = RetryBaseDelay * 第几次尝试（第 n 次失败后等 n × base，线性递增）。</summary>
        public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>停机时等待进行中任务结束的最长时间。</summary>
        public TimeSpan ShutdownGracePeriod { get; set; } = TimeSpan.FromSeconds(15);
    }

    #endregion
}
