/*
 * Holds the retry settings that ExecuteAsync reads and computes the wait before each rerun:
 * exponential backoff from InitialDelay, capped by MaxDelay, then optionally spread by ±20%
 * jitter.
 */
using System;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 工作单元重试选项
    /// 重试需要可复用的委托，因此只有 <see cref="EUnitOfWorkScope.ExecuteAsync(Func{System.Threading.CancellationToken, System.Threading.Tasks.Task}, EUnitOfWorkRetryOptions, System.Threading.CancellationToken)"/> 提供；一次性的 using 块无法被安全地重跑。
    /// </summary>
    public class EUnitOfWorkRetryOptions
    {
        /// <summary>
        /// 最大尝试次数，含首次执行。
        /// 默认 3，失败后依次等待约 200 毫秒、400 毫秒。锁冲突往往在持锁方提交之后的几毫秒内消解，过度退避只会白白拖慢业务。调高则以延迟换成功率，只在确实需要时调高。
        /// </summary>
        public int MaxAttempts { get; set; } = 3;

        public System.TimeSpan InitialDelay { get; set; } = TimeSpan.FromMilliseconds(200);
        public double BackoffMultiplier { get; set; } = 2d;

        public System.TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// 抖动，避免冲突双方同时重试又同时撞上。
        /// </summary>
        public bool UseJitter { get; set; } = true;

        /// <summary>
        /// When this is null, the caller falls back to EDefaultUnitOfWorkRetryPolicy.Instance.
        /// </summary>
        public IUnitOfWorkRetryPolicy Policy { get; set; }

        /// <summary>
        /// 每次重试前调用。留空时打 Warn 日志。
        /// </summary>
        public Action<EUnitOfWorkRetryContext> OnRetry { get; set; }

        /// <summary>
        /// 每次尝试所用工作单元的选项。
        /// 默认使用 RequiresNew：重试要求边界隔离，否则外层的脏数据仍会污染下一次尝试，重试毫无意义。显式置为 Suppress 则重试失去事务保护，调用方须知悉风险。
        /// </summary>
        public EUnitOfWorkScopeOptions ScopeOptions { get; set; }

        /// <summary>
        /// 计算第 <paramref name="failedAttempt"/> 次失败后的等待时长。
        /// </summary>
        public TimeSpan GetDelay(int failedAttempt)
        {
            // A zero or negative multiplier becomes 1, which gives a constant delay.
            var multiplier = BackoffMultiplier <= 0 ? 1d : BackoffMultiplier;
            // An exponent below 0 is clamped, so failedAttempt 0 behaves like 1. Example with the
            // defaults: failure 1 gives 200 ms, failure 2 gives 400 ms, and failure 3 gives 800
            // ms.
            var delay = InitialDelay.TotalMilliseconds * Math.Pow(multiplier, Math.Max(0, failedAttempt - 1));

            var max = MaxDelay.TotalMilliseconds;
            // A zero or negative MaxDelay disables the cap.
            if (max > 0 && delay > max)
            {
                delay = max;
            }

            // Jitter is applied after the cap, so a 5000 ms cap can yield anywhere from 4000 to
            // 6000 ms.
            if (UseJitter && delay > 0)
            {
                // ±20% 的随机抖动：抖动会让重试时机散开，降低再次同撞的可能。
                delay *= 1d + (Random.Shared.NextDouble() * 0.4d - 0.2d);
            }

            // A zero or negative result, for example from a negative InitialDelay, becomes Zero,
            // and the caller then skips waiting.
            return delay > 0 ? TimeSpan.FromMilliseconds(delay) : TimeSpan.Zero;
        }
    }
}
