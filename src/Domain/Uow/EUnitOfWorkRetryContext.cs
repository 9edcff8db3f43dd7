/*
 * Immutable record of one failed attempt, passed to the OnRetry hook or written to the log through
 * ToString.
 */
using System;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 工作单元重试上下文。
    /// 描述一次失败及其后续计划，供观察钩子记录日志 —— 死锁最常见的补救手段是加索引调顺序，把它打出来才有据可查。
    /// </summary>
    public sealed class EUnitOfWorkRetryContext
    {
        public EUnitOfWorkRetryContext(int failedAttempt, int maxAttempts, TimeSpan delay, Exception exception)
        {
            FailedAttempt = failedAttempt;
            MaxAttempts = maxAttempts;
            Delay = delay;
            Exception = exception;
        }

        /// <summary>
        /// 刚失败的那次尝试，从 1 开始。
        /// </summary>
        public int FailedAttempt { get; }

        public int MaxAttempts { get; }

        /// <summary>
        /// 即将等待的时长，已含退避与抖动。
        /// </summary>
        public TimeSpan Delay { get; }

        public Exception Exception { get; }

        /// <summary>
        /// 是否为最后一次机会。
        /// </summary>
        public bool IsLastChance => FailedAttempt >= MaxAttempts - 1;

        public override string ToString()
        {
            // The delay is shown in whole milliseconds.
            return $"工作单元第 {FailedAttempt}/{MaxAttempts} 次尝试失败，{Delay.TotalMilliseconds:F0} 毫秒后重来：{Exception.GetType().Name}: {Exception.Message}";
        }
    }
}
