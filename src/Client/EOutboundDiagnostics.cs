/*
 * Logs outbound call problems and, when configuration allows, sends alert mail, swallowing errors
 * raised by logging and mail sending. ReportCallFailure and ReportAddressFailure build a subject,
 * a one-line summary and an HTML body; Publish then writes the summary to the log, applies the
 * mail switches and a per-key five-second cooldown, and sends on a background task. Debug, Warn
 * and Error are thin logging entry points used by EClientBase. The logger and the mail sender come
 * from the IoC container on first use, and the cooldown timestamps live in a process-wide
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Castle.Core.Logging;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Net.Mail;

namespace BribeVik.Framework.Client
{
    /// <summary>
    /// 出站调用诊断（<c>Proxy:MailOnException</c> 控制邮件，轻量）：
    /// 把 EClientBase 的「抛错前已知的失败上下文」（Client 名 / URL / 请求报文 / 异常）一并记下来，
    /// 写日志，并在满足条件时通过 IEmailSender 异步发送报警邮件。
    /// </summary>
    internal static class EOutboundDiagnostics
    {
        /// <summary>
        /// These strings are compared against ExceptionPolicy.MailLevels and form the first part of
        /// each cooldown key.
        /// </summary>
        internal const string LevelWarning = "Warning";
        internal const string LevelError = "Error";

        /// <summary>同一 冷却键 的邮件冷却：5 秒内只发一封；日志 不受冷却影响</summary>
        private static readonly TimeSpan MailInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Maps a cooldown key to the UTC time of its last mail slot; an entry is added for each
        /// distinct key, and none are removed here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> LastMailed = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Set only after a real logger has been resolved; see GetLogger.
        /// </summary>
        private static ILogger _logger;

        /// <summary>报文脱敏：JSON 里的敏感字段 → <c>***</c>。</summary>
        private static readonly Regex SensitiveField = new Regex(
            "(?i)\"(password|pwd|token|secret|idcard|accesskeysecret)\"\\s*:\\s*\"[^\"]*\"",
            RegexOptions.Compiled);

        /// <summary>
        /// Upper bound for request bodies and messages in the mail body, applied after masking.
        /// </summary>
        private const int MaxBodyChars = 4096;

        public static void Debug(string message)
        {
            try
            {
                GetLogger().Debug(message);
            }
            catch
            {
                // 诊断日志不影响主流程
            }
        }

        public static void Warn(string message, Exception exception = null)
        {
            Write(LevelWarning, message, exception);
        }

        public static void Error(string message, Exception exception = null)
        {
            Write(LevelError, message, exception);
        }

        /// <summary>出站调用失败的入口：记日志 + 满足邮件开关 / 级别 / 冷却条件 时发邮件。</summary>
        internal static void ReportCallFailure(string clientName, string url, string requestJson, Exception exception)
        {
            // EBizException becomes Warning, and the summary then says that the downstream
            // rejected the call; every other exception is Error.
            var level = LevelOf(exception);
            var subject = BuildSubject("[出站调用异常]", level);
            var summary = $"出站调用{(level == LevelWarning ? "被下游拒绝" : "失败")}：{clientName} POST {url} → " +
                          $"{exception.GetType().Name}：{exception.Message}";
            // Only the request JSON and the exception message are masked and truncated; the stack
            // trace goes into the mail as is.
            var body =
                $"来源客户端：{clientName}<br />\r\n" +
                $"请求地址：{url}<br />\r\n" +
                $"请求报文：<br />{MaskAndTruncate(requestJson)}<br />\r\n" +
                $"异常类型：<br />{exception.GetType().FullName}<br />\r\n" +
                $"异常信息：<br />{MaskAndTruncate(exception.Message)}<br />\r\n" +
                $"堆栈信息：<br />{exception.StackTrace}";

            // Example: two identical 503 failures from one client to one URL within 5 s give two
            // log lines but only one mail; the same failure on another URL has its own key.
            Publish(
                level,
                subject,
                summary,
                body,
                exception,
                // 冷却键 = 级别 + 来源 Client + 目标 + 异常类型
                throttleKey: $"{level}|{clientName}|{url}|{exception.GetType().FullName}");
        }

        /// <summary>出站地址决策失败的入口：记日志 + 满足条件时发邮件。</summary>
        internal static void ReportAddressFailure(string proxyName, string serviceName, Exception exception)
        {
            // Blank service names are shown as a fixed placeholder, which is also used in the
            // cooldown key.
            var service = string.IsNullOrWhiteSpace(serviceName) ? "(未定义)" : serviceName;
            var subject = BuildSubject("[出站地址决策失败]", LevelError);
            var summary = $"出站地址决策失败：代理 {proxyName}（服务 {service}）→ {exception.Message}";
            var body =
                $"来源代理：{proxyName}<br />\r\n" +
                $"下游服务：{service}<br />\r\n" +
                $"异常类型：<br />{exception.GetType().FullName}<br />\r\n" +
                $"异常信息：<br />{exception.Message}<br />\r\n" +
                $"堆栈信息：<br />{exception.StackTrace}";

            Publish(
                LevelError,
                subject,
                summary,
                body,
                exception,
                throttleKey: $"{LevelError}|{proxyName}|{service}|{exception.GetType().FullName}");
        }

        /// <summary>EBizException = 可预期的下游业务验证失败 → Warning；其余异常 → Error。</summary>
        internal static string LevelOf(Exception exception)
        {
            return exception is EBizException ? LevelWarning : LevelError;
        }

        /// <summary>Proxy:MailOnException + ExceptionPolicy.IsMail/MailTo/MailLevels 共同决定是否发邮件；MailLevels 为空时所有级别都发。</summary>
        internal static bool ShouldMail(string level)
        {
            // Three gates in order: the proxy mail switch, then the global mail policy with a
            // non-blank recipient, then the level list.
            if (!EAppSetting.Proxy.MailOnException)
            {
                return false;
            }

            if (!EAppSetting.ExceptionPolicy.IsMail || string.IsNullOrWhiteSpace(EAppSetting.ExceptionPolicy.MailTo))
            {
                return false;
            }

            var levels = EAppSetting.ExceptionPolicy.MailLevels;
            if (string.IsNullOrWhiteSpace(levels))
            {
                return true;
            }

            // Example: MailLevels "Error; Warning" splits into Error and Warning, and the level
            // Warning matches regardless of case.
            foreach (var item in levels.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(item.Trim(), level, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static string MaskSensitive(string text)
        {
            // Example: {"Token": "abc"} becomes {"Token":"***"}; the captured name keeps its
            // casing, and only quoted string values match.
            return string.IsNullOrEmpty(text) ? string.Empty : SensitiveField.Replace(text, "\"$1\":\"***\"");
        }

        internal static string MaskAndTruncate(string text)
        {
            var masked = MaskSensitive(text);
            // Cut at 4096 characters and marked as truncated, so an oversized request body cannot
            // inflate the mail.
            return masked.Length > MaxBodyChars ? masked.Substring(0, MaxBodyChars) + "  …(已截断)" : masked;
        }

        /// <summary>记日志 + 5 秒冷却 + 异步发邮件：邮件相关的任何异常都被吞掉，绝不影响调用方异常链路。</summary>
        private static void Publish(string level, string subject, string summary, string body, Exception exception, string throttleKey)
        {
            // Logging comes first, and neither the cooldown nor the mail settings suppress it.
            Write(level, summary, exception);

            try
            {
                if (!ShouldMail(level))
                {
                    return;
                }

                var now = DateTime.UtcNow;
                // A key seen for the first time starts at DateTime.MinValue, so its first mail
                // always passes the interval check.
                var last = LastMailed.GetOrAdd(throttleKey, DateTime.MinValue);
                // The slot is taken before sending, and only by the thread whose TryUpdate wins,
                // so a failed send still blocks mail for that key for 5 seconds.
                if (now - last < MailInterval || !LastMailed.TryUpdate(throttleKey, now, last))
                {
                    return;
                }

                // The recipient is read on the calling thread; the send runs on the thread pool
                // and is not awaited.
                var mailTo = EAppSetting.ExceptionPolicy.MailTo;
                Task.Run(() =>
                {
                    try
                    {
                        // If the container yields no sender, the mail is skipped without error.
                        ResolveEmailSender()?.Send(mailTo, subject, body, true);
                    }
                    catch
                    {
                        // 发邮件失败不影响主流程
                    }
                });
            }
            catch
            {
                // 发布失败不影响主流程
            }
        }

        /// <summary>写日志：通过 IocManager 解析 ILoggerFactory（未注册时用 NullLogger 兜底，不抛异常）。</summary>
        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                var logger = GetLogger();
                // Every level other than Error, including Warning, is logged through Warn.
                if (level == LevelError)
                {
                    if (exception == null)
                    {
                        logger.Error(message);
                    }
                    else
                    {
                        logger.Error(message, exception);
                    }
                }
                else
                {
                    if (exception == null)
                    {
                        logger.Warn(message);
                    }
                    else
                    {
                        logger.Warn(message, exception);
                    }
                }
            }
            catch
            {
                // 日志失败不影响主流程
            }
        }

        private static string BuildSubject(string prefix, string level)
        {
            // If the variable is not set, the environment in the subject is empty.
            var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? string.Empty;
            return $"{prefix} 应用编码：{EAppSetting.AppInfo.AppCode} 应用名称：{EAppSetting.AppInfo.AppName} " +
                   $"环境：{environment} 级别：{level}";
        }

        /// <summary>运行期解析 IEmailSender（容器未就绪时返回 null 静默降级）。</summary>
        private static IEmailSender ResolveEmailSender()
        {
            try
            {
                return IocManager.Instance.Resolve<IEmailSender>();
            }
            catch
            {
                return null;
            }
        }

        private static ILogger GetLogger()
        {
            var logger = Volatile.Read(ref _logger);
            if (logger != null)
            {
                return logger;
            }

            try
            {
                var iocManager = IocManager.Instance;
                if (!iocManager.IsRegistered(typeof(ILoggerFactory)))
                {
                    // NullLogger is returned but not cached, so later calls try resolution again
                    // once a factory is registered.
                    return NullLogger.Instance;
                }

                // The resolved logger is stored and used for all later calls.
                var resolved = iocManager.Resolve<ILoggerFactory>().Create(typeof(EOutboundDiagnostics));
                Volatile.Write(ref _logger, resolved);
                return resolved;
            }
            catch
            {
                return NullLogger.Instance;
            }
        }
    }
}
