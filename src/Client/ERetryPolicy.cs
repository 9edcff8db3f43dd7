/*
 * Holds the arithmetic and rules for outbound retries, plus the internal exception that marks a
 * failure as retryable. EClientBase normalizes the configured count and delay through the
 * Normalize methods, asks CanRetry after each failure, waits GetBackoff between attempts, and
 * turns a leftover ETransientHttpException into a plain EException with ToFinalException.
 */
using System;
using System.Net;
using BribeVik.Framework.Config;

namespace BribeVik.Framework.Client
{
    /// <summary>
    /// 出站调用「是否重试 / 等多久」的纯策略（不触碰 IO，便于单测与审计）。
    /// </summary>
    internal static class ERetryPolicy
    {
        /// <summary>最大重试次数的硬顶（防误配）：超出按上限截断。</summary>
        internal const int MaxRetryCeiling = 10;

        /// <summary>单次退避基准的硬顶（毫秒）：防误配置导致重试循环里的巨型延时。</summary>
        internal const int MaxBaseDelayMs = 5000;

        /// <summary>单次退避延时绝对上限（毫秒）：基准 × 2^(n-1) 加抖动后仍会被本上限截断。</summary>
        internal const int MaxDelayMs = 30000;

        /// <summary>抖动幅度（在退避延时上再加 0~20% 的随机量），防同时重试的多个客户端形成群峰。</summary>
        private const double JitterRatio = 0.2;

        internal static int NormalizeMaxRetries(int? maxRetries)
        {
            // A null value falls back to Proxy:MaxRetries; zero or a negative value disables
            // retries, and 15 is clamped to 10.
            var value = maxRetries ?? EAppSetting.Proxy.MaxRetries;
            if (value <= 0)
            {
                return 0;
            }

            return value > MaxRetryCeiling ? MaxRetryCeiling : value;
        }

        internal static int NormalizeBaseDelayMs(int? baseDelayMs)
        {
            // Same pattern: zero or a negative value means no wait between retries, and 8000 is
            // clamped to 5000.
            var value = baseDelayMs ?? EAppSetting.Proxy.RetryBaseDelayMs;
            if (value <= 0)
            {
                return 0;
            }

            return value > MaxBaseDelayMs ? MaxBaseDelayMs : value;
        }

        /// <summary>是否「可重试的 HTTP 状态码」：408/425/429 与 502/503/504；其余状态码永不重试。</summary>
        internal static bool IsRetryableStatus(int statusCode)
        {
            switch (statusCode)
            {
                case (int)HttpStatusCode.RequestTimeout: // 408
                case 425:                                 // Too Early
                case (int)HttpStatusCode.TooManyRequests:       // 429
                case (int)HttpStatusCode.BadGateway:            // 502
                case (int)HttpStatusCode.ServiceUnavailable:    // 503
                case (int)HttpStatusCode.GatewayTimeout:        // 504
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>按开关判断一次失败能否重试（网络层瞬时故障 / 可重试状态码；超时受独立开关控制）。</summary>
        internal static bool CanRetry(Exception exception, bool retryOnTimeout)
        {
            // Only ETransientHttpException qualifies; a timeout also needs retryOnTimeout, while
            // network and status failures do not.
            return exception is ETransientHttpException transient
                && (!transient.IsTimeout || retryOnTimeout);
        }

        /// <summary>第 attempt 次（1 起）重试前的等待时长：指数退避 + 0~20% 抖动 + 30s 上限。</summary>
        internal static TimeSpan GetBackoff(int attempt, int baseDelayMs)
        {
            if (baseDelayMs <= 0)
            {
                return TimeSpan.Zero;
            }

            // Example: base 200 ms and attempt 3 give 200 × 4 = 800 ms plus up to 160 ms jitter,
            // so 800–960 ms. With base 5000 and attempt 10 the product is 2,560,000, which is
            // capped to 30000, and the final Min keeps the result at exactly 30000.
            var exponential = baseDelayMs * System.Math.Pow(2, System.Math.Max(0, attempt - 1));
            var capped = System.Math.Min(exponential, MaxDelayMs);
            var jittered = capped * JitterRatio * System.Random.Shared.NextDouble();
            return TimeSpan.FromMilliseconds(System.Math.Min(capped + jittered, MaxDelayMs));
        }
    }

    /// <summary>
    /// 仅供 EClientBase 内部重试循环使用的「网络层瞬时故障」异常：超时 / 网络中断 / 可重试状态码。
    /// 不外溢：重试耗尽时由调用方转换为 <see cref="EException"/> 后再抛出。
    /// </summary>
    internal sealed class ETransientHttpException : EException
    {
        /// <summary>是否「单次请求超时」触发（受 Proxy:RetryOnTimeout 闸门控制）</summary>
        internal bool IsTimeout { get; }

        internal ETransientHttpException(string message, bool isTimeout = false)
            : base(message)
        {
            IsTimeout = isTimeout;
        }

        internal ETransientHttpException(string message, Exception innerException, bool isTimeout = false)
            : base(message, innerException)
        {
            IsTimeout = isTimeout;
        }

        /// <summary>重试已耗尽时的最终异常（保留原异常为 InnerException）。</summary>
        internal EException ToFinalException(int attempts)
        {
            // With 0 retries the message is unchanged; otherwise the count is appended. This
            // exception becomes InnerException, so its IsTimeout flag and its trace stay
            // reachable.
            return new EException(attempts > 0 ? $"{Message}（已重试 {attempts} 次仍失败）" : Message, this);
        }
    }
}
