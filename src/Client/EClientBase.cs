/*
 * Gives derived clients a JSON-over-POST call path to another service. The public Execute* methods
 * validate and serialize the argument, then ExecuteWithRetryAsync resolves the base address, picks
 * a shared HttpClient keyed by address and timeout, and loops over PostOnceAsync, retrying only
 * ETransientHttpException failures within the normalized retry count and with backoff. Each 2xx
 * response goes to an interpret delegate, InterpretContract for the envelope-typed mode or
 * InterpretPub for the open mode, which either returns a value or throws. Failures are reported
 * through EOutboundDiagnostics before they are rethrown, and headers of the current incoming
 * request may be copied onto each outgoing request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using BribeVik.Framework.Application.Contracts.Base;
using BribeVik.Framework.Config;
using BribeVik.Framework.Authorization;
using BribeVik.Framework.Dependency;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace BribeVik.Framework.Client
{
    /// <summary>
    /// 框架级跨服务调用客户端基类。
    /// 第三方类库 / 独立服务只需继承本类即可获得：
    /// JSON 序列化 + HTTP POST + 按地址与超时复用的 HttpClient 连接池 + 统一异常转换。
    /// <para>使用方式：<c>public class FooClient : EClientBase { public async Task&lt;BarResultType&gt; DoSomeAsync(BarRequestType req) =&gt; await ExecuteAsync&lt;BarRequestType, BarResultType&gt;("Controller/Action", req); }</c></para>
    /// </summary>
    public abstract class EClientBase
    {
        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive reading; this one
        /// instance is used for every serialization and deserialization in the class.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// Process-wide cache shared by all subclasses, keyed by the "baseUrl#timeoutMs" string
        /// built in GetHttpClient and compared ignoring case; entries are added but never removed
        /// or disposed here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HttpClient> HttpClients = new ConcurrentDictionary<string, HttpClient>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Applied to each SocketsHttpHandler created in GetHttpClient, so pooled connections older
        /// than five minutes are closed and reopened.
        /// </summary>
        private static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Filled lazily by TryGetInboundHeaders on the first successful container lookup, then
        /// reused by all instances; it is read and written with Volatile.
        /// </summary>
        private static IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// 目标服务地址（基地址）。未设置时调用会抛出 <see cref="EException"/>。
        /// </summary>
        public string BaseUrl { get; set; }
        /// <summary>单次调用超时（毫秒）。为 null 时取 Proxy:TimeoutMs</summary>
        public virtual int? TimeoutMs { get; protected internal set; }

        /// <summary>
        /// 失败自动重试次数（不含首次请求；为 null 时取 Proxy:MaxRetries）。
        /// 仅在「网络层失败 / 可重试状态码」等瞬时故障时重试；其余 4xx 与 HTTP 200 内的业务失败永不重试。
        /// </summary>
        public virtual int? MaxRetries { get; protected internal set; }

        /// <summary>
        /// 重试退避基准毫秒（为 null 时取 Proxy:RetryBaseDelayMs）。
        /// 第 n 次重试前等待 ≈ min(Base × 2^(n-1), 30s) × [1.0~1.2) 随机抖动，且不超过 30s。
        /// </summary>
        public virtual int? RetryBaseDelayMs { get; protected internal set; }

        /// <summary>子类级请求钩子：发起请求前调用，可附加认证等自定义请求头。</summary>
        protected virtual void ConfigureRequest(HttpRequestMessage request)
        {
        }

        /// <summary>
        /// 调用链头透传判定钩子（默认走 <c>Proxy:ForwardHeaderExcludeList</c>）。
        /// 子类可覆盖，例如按业务场景强制放行/拦截某个头。
        /// </summary>
        protected virtual bool ShouldForwardHeader(string headerName, IReadOnlyCollection<string> extraExcludes)
        {
            // Delegates to the built-in blocklist plus the configured extra names; an override
            // replaces both checks for every header.
            return EForwardedHeaders.IsForwardable(headerName, extraExcludes);
        }

        /// <summary>解析基地址：子类可覆盖以从配置中心 / 注册中心动态获取</summary>
        protected virtual string ResolveBaseUrl()
        {
            // Whitespace-only counts as unset. ExecuteWithRetryAsync calls this inside its try, so
            // this exception is also reported through EOutboundDiagnostics, with the URL still
            // shown as the placeholder.
            if (string.IsNullOrWhiteSpace(BaseUrl))
            {
                throw new EException(
                    $"Client {GetType().Name} 尚未设置 BaseUrl（目标服务地址）。" +
                    "推荐改用消费端代理统一下发：XxxProxy : EProxyBase 里 Client<TClient>() 会自动写入地址；" +
                    $"或直接赋值：new {GetType().Name} {{ BaseUrl = \"http://host:port/\" }}。");
            }

            return BaseUrl;
        }

        /// <summary>
        /// 以契约模式调用远程服务：序列化请求体为 JSON（camelCase）POST 到「基地址/相对路径」，反序列化 JSON 响应。
        /// 服务端成功时返回 2xx 且 JSON 形如 <c>{ "returnCode": "...", "returnMsg": "...", ... }</c>；
        /// 业务失败（IsSuccess=false）按 Proxy:ThrowOnBusinessFailure 决定抛出或原样返回。
        /// </summary>
        protected async Task<TResponse> ExecuteAsync<TRequest, TResponse>(string path, TRequest request)
            where TRequest : EBaseRequestType where TResponse : EBaseResponseType, new()
        {
            // Non-strict, so whether a business failure throws depends on
            // Proxy:ThrowOnBusinessFailure, which is read when the response is interpreted.
            return await ExecuteCoreAsync<TRequest, TResponse>(path, request, strict: false);
        }

        /// <summary>严格契约模式：同 <see cref="ExecuteAsync{TRequest,TResponse}"/>，但业务失败（IsSuccess=false）<b>永远抛出 <see cref="EBizException"/></b>，无视全局 Proxy:ThrowOnBusinessFailure。</summary>
        protected async Task<TResponse> ExecuteStrictAsync<TRequest, TResponse>(string path, TRequest request)
            where TRequest : EBaseRequestType where TResponse : EBaseResponseType, new()
        {
            return await ExecuteCoreAsync<TRequest, TResponse>(path, request, strict: true);
        }

        /// <summary>同步 ExecuteAsync（小心死锁：建议在控制器/应用服务内直接 await）</summary>
        protected TResponse Execute<TRequest, TResponse>(string path, TRequest request)
            where TRequest : EBaseRequestType where TResponse : EBaseResponseType, new()
        {
            // Blocks the calling thread until the whole call has finished, including every retry
            // and backoff wait.
            return ExecuteAsync<TRequest, TResponse>(path, request).GetAwaiter().GetResult();
        }

        /// <summary>同步严格契约调用，见 <see cref="ExecuteStrictAsync{TRequest,TResponse}"/></summary>
        protected TResponse ExecuteStrict<TRequest, TResponse>(string path, TRequest request)
            where TRequest : EBaseRequestType where TResponse : EBaseResponseType, new()
        {
            return ExecuteStrictAsync<TRequest, TResponse>(path, request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Shared body of both contract modes; the checks below throw before any network activity
        /// and before any diagnostics report.
        /// </summary>
        private async Task<TResponse> ExecuteCoreAsync<TRequest, TResponse>(string path, TRequest request, bool strict)
            where TRequest : EBaseRequestType where TResponse : EBaseResponseType, new()
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new EException("相对路径不能为空：请传入形如「Controller/Action」的 path。");
            }
            if (request == null)
            {
                throw new EException($"请求参数不能为空：{GetType().Name}.Execute* 的 request 必填，当前请求类型 {typeof(TRequest).Name}。");
            }

            // Serialized once and reused unchanged for every retry attempt and for the failure
            // report.
            var json = JsonSerializer.Serialize(request, JsonOptions);
            // Captured here so that the static InterpretContract can name the client in its
            // warning log.
            var clientName = GetType().Name;

            // The lambda ignores the status code: PostOnceAsync has already thrown for every
            // non-2xx status, so in contract mode only the body matters.
            return await ExecuteWithRetryAsync(path, json, (url, _, body) => InterpretContract<TResponse>(url, body, strict, clientName));
        }

        /// <summary>
        /// 以开放模式调用接口：argument 序列化为 JSON 作为整个请求体 POST 到「基地址/相对路径」，反序列化为 TResponse。
        /// HTTP 201 视为业务「验证失败」并抛出 <see cref="EBizException"/>；空响应体返回默认值。
        /// </summary>
        protected async Task<TResponse> ExecutePubAsync<TResponse>(string path, object argument = null)
        {
            return await ExecutePubCoreAsync<TResponse>(path, argument);
        }
        /// <summary>同步 ExecutePubAsync（小心死锁：建议在控制器/应用服务内直接 await）</summary>
        protected TResponse ExecutePub<TResponse>(string path, object argument = null)
        {
            return ExecutePubAsync<TResponse>(path, argument).GetAwaiter().GetResult();
        }

        private async Task<TResponse> ExecutePubCoreAsync<TResponse>(string path, object argument)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new EException("相对路径不能为空：请传入形如「pub/Controller/Action」的 path。");
            }

            // A null argument sends an empty JSON object; otherwise the runtime type is
            // serialized, so properties of a derived type passed through a base-typed reference
            // are included.
            var json = argument == null ? "{}" : JsonSerializer.Serialize(argument, argument.GetType(), JsonOptions);

            // The method group matches the (url, status, body) delegate directly, so InterpretPub
            // sees the actual 2xx status.
            return await ExecuteWithRetryAsync(path, json, InterpretPub<TResponse>);
        }

        /// <summary>契约模式响应解读：反序列化 + 业务失败按 strict/全局开关 抛或原样返回</summary>
        private static TResponse InterpretContract<TResponse>(string url, string body, bool strict, string clientName)
            where TResponse : EBaseResponseType, new()
        {
            TResponse response;
            try
            {
                // A body of JSON null yields null and is replaced by a fresh TResponse, whose
                // IsSuccess then decides the branch below; an empty or whitespace body throws
                // JsonException and ends up as the EException below.
                response = JsonSerializer.Deserialize<TResponse>(body, JsonOptions) ?? new TResponse();
            }
            catch (JsonException e)
            {
                throw new EException($"远程服务响应反序列化失败：{url}。{Truncate(body)}", e);
            }

            // strict is true only for the ExecuteStrict* methods. Example: with strict false and
            // the switch off, a failed response is logged as a warning and returned to the caller.
            var mustThrow = strict || EAppSetting.Proxy.ThrowOnBusinessFailure;
            if (!response.IsSuccess)
            {
                if (mustThrow)
                {
                    throw new EBizException($"远程服务返回业务失败：[{response.ReturnCode}] {response.ReturnMsg}（{url}）");
                }

                // 原样返回但留痕，便于在日志里看到业务失败
                EOutboundDiagnostics.Warn(
                    $"出站调用业务失败（原样返回，未抛异常）：{clientName} POST {url} → " +
                    $"[{response.ReturnCode}] {response.ReturnMsg}");
            }

            return response;
        }

        /// <summary>
        /// 开放模式响应解读：
        /// 201 = 业务「验证失败」→ 抛 EBizException（尽量从响应体读取 returnCode/returnMsg）；
        /// 其余成功状态：空响应体返回默认值，否则反序列化为 TResponse。
        /// </summary>
        private static TResponse InterpretPub<TResponse>(string url, int status, string body)
        {
            // 201 Created is treated as a business validation failure, not as success, even though
            // PostOnceAsync let it through as a 2xx status.
            if (status == (int)System.Net.HttpStatusCode.Created)
            {
                var err = TryReadEnvelope(body);
                // Example: a 201 body {"returnCode":"E01","returnMsg":"bad"} gives [E01] bad; an
                // empty or unparseable body gives [201] followed by the flattened body text from
                // Truncate.
                var returnCode = string.IsNullOrEmpty(err?.ReturnCode) ? status.ToString() : err.ReturnCode;
                var returnMsg = string.IsNullOrWhiteSpace(err?.ReturnMsg) ? Truncate(body) : err.ReturnMsg;
                throw new EBizException($"远程服务返回业务失败：[{returnCode}] {returnMsg}（{url}）");
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                // Whitespace-only bodies also land here; default is null for reference and
                // nullable types and the zero value for other value types.
                return default;
            }

            try
            {
                // A body of JSON null also returns default without error.
                return JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
            }
            catch (JsonException e)
            {
                throw new EException($"远程服务响应反序列化失败：{url}。{Truncate(body)}", e);
            }
        }

        /// <summary>尝试把 body 作为失败信封解析出 returnCode/returnMsg；仅用于填充异常信息，解析失败返回 null。</summary>
        private static EBaseResponseType TryReadEnvelope(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                // Only ReturnCode and ReturnMsg of the result are used; a JSON object without
                // those fields parses with empty values, which InterpretPub replaces with the
                // status and the body text.
                return JsonSerializer.Deserialize<EBaseResponseType>(body, JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// 统一执行 HTTP POST + 「重试决策」+ 异常转换（失败自动记日志 / 发邮件）。
        /// 网络层瞬时故障与可重试状态码（408/425/429/502/503/504）会按 Proxy:MaxRetries + 退避重试；
        /// 其余 4xx 与 HTTP 200 内的业务失败永不重试。
        /// </summary>
        private async Task<TResult> ExecuteWithRetryAsync<TResult>(string path, string json, Func<string, int, string, TResult> interpret)
        {
            var clientName = GetType().Name;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Placeholder that stays in place if ResolveBaseUrl throws, so the failure report
            // still has a URL value.
            var url = "(地址尚未解析)";
            // Number of retries started so far; the outer catch passes it to ToFinalException.
            var retried = 0;

            try
            {
                // Resolved inside the try so that a missing address is logged and reported like
                // any other failure.
                var baseUrl = ResolveBaseUrl();
                url = CombineUrl(baseUrl, path);
                var httpClient = GetHttpClient(baseUrl);

                // Normalized to the range 0..10. With 2, the loop sends at most three requests, at
                // attempt 0, 1 and 2.
                var maxRetries = ERetryPolicy.NormalizeMaxRetries(MaxRetries);
                var baseDelayMs = ERetryPolicy.NormalizeBaseDelayMs(RetryBaseDelayMs);
                // Read once per call, so a configuration change applies to the next call and not
                // to one already in progress.
                var retryOnTimeout = EAppSetting.Proxy.RetryOnTimeout;

                var attempt = 0;
                while (true)
                {
                    try
                    {
                        var (status, body) = await PostOnceAsync(httpClient, url, json).ConfigureAwait(false);
                        // Interpretation runs inside the inner try, but the exceptions it throws
                        // (EBizException, EException) never pass CanRetry, so business and parse
                        // failures go straight to the outer catch.
                        var result = interpret(url, status, body);

                        if (attempt > 0)
                        {
                            EOutboundDiagnostics.Debug(
                                $"出站调用重试成功：{clientName} POST {url} → 第 {attempt} 次重试后成功，" +
                                $"总耗时 {sw.ElapsedMilliseconds} 毫秒（含退避等待）");
                        }
                        EOutboundDiagnostics.Debug($"出站调用成功：{clientName} POST {url} → {status}，" +
                            $"耗时 {sw.ElapsedMilliseconds} 毫秒");
                        return result;
                    }
                    catch (Exception ex) when (attempt < maxRetries && ERetryPolicy.CanRetry(ex, retryOnTimeout))
                    {
                        // Set before the wait so that, if the next attempt also fails, the outer
                        // catch reports this count. Example: maxRetries 2 and three transient
                        // failures leave retried at 2.
                        retried = attempt + 1;
                        // Backoff grows with the retry number; see ERetryPolicy.GetBackoff.
                        var delay = ERetryPolicy.GetBackoff(retried, baseDelayMs);
                        EOutboundDiagnostics.Warn(
                            $"出站调用失败，{(int)delay.TotalMilliseconds} 毫秒后第 {retried}/{maxRetries} 次重试：{clientName} POST {url}。原因：{ex.GetType().Name}：{ex.Message}");
                        // A base delay of 0 gives TimeSpan.Zero, and the retry is sent at once.
                        if (delay > TimeSpan.Zero)
                        {
                            await Task.Delay(delay).ConfigureAwait(false);
                        }
                    }
                    // Reached only after a retryable failure; a success returns, and any other
                    // exception leaves the loop through the outer catch.
                    attempt++;
                }
            }
            catch (Exception ex)
            {
                // 重试耗尽的瞬时故障：对外抛标准框架异常（内部 ETransientHttpException 不外溢）
                Exception finalException = ex is ETransientHttpException transient ? transient.ToFinalException(retried) : ex;
                // Each failed call is reported exactly once here with its final exception,
                // including a missing base address but not the path and argument checks done
                // earlier by the callers.
                EOutboundDiagnostics.ReportCallFailure(clientName, url, json, finalException);
                // Conversion happens only for ETransientHttpException, whose message gains the
                // retry count; every other exception passes through unchanged.
                if (ReferenceEquals(finalException, ex))
                {
                    // 非瞬时故障：保持原堆栈原样抛出
                    throw;
                }

                // The converted EException is new, so its stack trace starts here; the transient
                // exception and its trace remain reachable as InnerException.
                ExceptionDispatchInfo.Capture(finalException).Throw();
                throw; // 不可达：满足编译器「所有路径返回」要求
            }
        }

        /// <summary>执行一次 POST；网络层瞬时故障 / 可重试状态码以 <see cref="ETransientHttpException"/> 抛出（供上层重试），其余异常原样抛出。</summary>
        private async Task<(int Status, string Body)> PostOnceAsync(HttpClient httpClient, string url, string json)
        {
            // A new request message is built for each attempt because an HttpRequestMessage cannot
            // be sent twice; the using disposes it together with its content.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // Forwarded headers are added first and ConfigureRequest runs last, so a subclass sees
            // them and can remove or replace them.
            ApplyForwardedHeaders(httpRequest);
            ConfigureRequest(httpRequest);

            HttpResponseMessage httpResponse;
            try
            {
                // ResponseHeadersRead returns once the headers arrive; the body is read below
                // inside the same using block.
                httpResponse = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            }
            catch (TaskCanceledException e)
            {
                // Expiry of HttpClient.Timeout shows up as TaskCanceledException; it is flagged
                // isTimeout, so a retry also needs Proxy:RetryOnTimeout.
                throw new ETransientHttpException(
                    $"调用远程服务超时：{url}（超时 {httpClient.Timeout.TotalMilliseconds:0} 毫秒）。" +
                    "可调大 Proxy:TimeoutMs 或本 Client 的 TimeoutMs 后重试；确认下游接口幂等后可打开 Proxy:RetryOnTimeout 让框架自动重试。", e, isTimeout: true);
            }
            catch (HttpRequestException e)
            {
                // Connection and DNS-level failures are retryable without the timeout switch.
                throw new ETransientHttpException($"调用远程服务失败（网络层）：{url}。原因：{e.Message}", e);
            }

            using (httpResponse)
            {
                // The body is read for every status so that error messages can include it.
                var body = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var statusCode = (int)httpResponse.StatusCode;

                // 401 is checked before the general status check and thrown as EAuthException,
                // which is never retried.
                if (statusCode == (int)System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new EAuthException($"远程服务返回 401（未授权）：{url}。请检查 Token 透传（ConfigureRequest / Proxy:ForwardHeaders）与服务端鉴权配置。" + Truncate(body));
                }

                if (!httpResponse.IsSuccessStatusCode)
                {
                    var message = $"远程服务返回 {statusCode}（{httpResponse.StatusCode}）：{url}。" + Truncate(body);
                    // Example: 503 becomes a retryable ETransientHttpException, while 404 or 500
                    // becomes EException and ends the call at once.
                    if (ERetryPolicy.IsRetryableStatus(statusCode))
                    {
                        throw new ETransientHttpException(message);
                    }
                    throw new EException(message);
                }

                // Every 2xx status, including 201, reaches the interpret delegate.
                return (statusCode, body);
            }
        }

        /// <summary>
        /// 调用链头透传（<c>Proxy:ForwardHeaders</c> 开关控制）：
        /// 把「当前请求（ambient HttpContext）」里不在黑名单的入站头附加到下游请求上。
        /// 仅在开关开启且当前确有 HttpContext 时生效：无 HTTP 上下文（定时任务 / Handler / 消息消费）天然不透传，
        /// 下游需 Token 时须在 Client 内自行设置。
        /// </summary>
        private void ApplyForwardedHeaders(HttpRequestMessage request)
        {
            // The switch is checked on every request, before any container lookup.
            if (!EAppSetting.Proxy.ForwardHeaders)
            {
                return;
            }

            var inbound = TryGetInboundHeaders();
            // Without an HttpContext, as in background work, this is null and nothing is
            // forwarded.
            if (inbound == null || inbound.Count == 0)
            {
                return;
            }

            var extraExcludes = EAppSetting.Proxy.ForwardHeaderExcludeList;
            foreach (var header in inbound)
            {
                // Headers that are present but have no values are skipped.
                if (header.Value.Count == 0)
                {
                    continue;
                }

                if (ShouldForwardHeader(header.Key, extraExcludes))
                {
                    // TryAddWithoutValidation skips format checks and returns false instead of
                    // throwing when a name cannot be added; its result is ignored.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
            }
        }

        /// <summary>读取当前请求的入站头：首次使用时延迟解析 IHttpContextAccessor；任何缺失一律返回 null。</summary>
        private static IHeaderDictionary TryGetInboundHeaders()
        {
            var accessor = Volatile.Read(ref _httpContextAccessor);
            if (accessor == null)
            {
                try
                {
                    // Only a non-null accessor is cached, so a failed or null lookup is tried
                    // again on the next call.
                    accessor = IocManager.Instance.Resolve<IHttpContextAccessor>();
                    if (accessor != null)
                    {
                        Volatile.Write(ref _httpContextAccessor, accessor);
                    }
                }
                catch
                {
                    return null;
                }
            }

            try
            {
                // Outside a request the accessor has no HttpContext, and this returns null.
                return accessor?.HttpContext?.Request.Headers;
            }
            catch
            {
                // 非请求线程 ambient 访问 HttpContext 可能抛错：吞掉回落无转发
                return null;
            }
        }

        /// <summary>按「基地址 + 超时」复用 HttpClient（连接定期轮换以感知 DNS 变化）。</summary>
        private HttpClient GetHttpClient(string baseUrl)
        {
            // A per-client TimeoutMs overrides the global value; the timeout is part of the cache
            // key, so clients with different timeouts to one address get separate HttpClient
            // instances.
            var timeoutMs = TimeoutMs ?? EAppSetting.Proxy.TimeoutMs;
            var key = $"{baseUrl}#{timeoutMs}";
            return HttpClients.GetOrAdd(key, _ =>
            {
                var handler = new SocketsHttpHandler
                {
                    PooledConnectionLifetime = PooledConnectionLifetime,
                    UseProxy = EAppSetting.Proxy.UseSystemProxy
                };
                var client = new HttpClient(handler);
                // The timeout is fixed when the client is created; when it expires, the result is
                // the TaskCanceledException handled in PostOnceAsync.
                client.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                return client;
            });
        }

        private static string CombineUrl(string baseUrl, string path)
        {
            return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        /// <summary>把响应体压成单行并截断到 300 字符，用于异常信息。</summary>
        private static string Truncate(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            // CR characters are dropped and LF becomes a space, so the text stays on one line; the
            // 300-character limit applies after this.
            var text = body.Replace("\r", string.Empty).Replace("\n", " ").Trim();
            if (text.Length > 300)
            {
                return " 响应体（前 300 字符）：" + text.Substring(0, 300) + "…";
            }

            return " 响应体：" + text;
        }
    }
}
