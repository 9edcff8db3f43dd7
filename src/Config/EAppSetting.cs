/*
 * Declares the framework's configuration conventions as static EAppSettingItem<T> fields. Each
 * field pairs a key with a fallback default and a description, and each adds itself to
 * EAppSettingRegistry when constructed, so initializing EAppSetting fills the registry in
 * declaration order. Nested group classes and flat underscore properties read through to an item's
 * Value, which calls EConfig on every read and keeps no value of its own. All, Configured and
 * Unconfigured snapshot the registry and test each item's raw text. Summarize and Describe turn
 * that into startup log text, masking items flagged secret. Missing settings are reported, never
 * rejected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BribeVik.Framework.Config;

/// <summary>
/// 框架约定项中心：把框架读取的配置键连同默认值与用途说明登记到这里，向使用方暴露强类型入口，并能清点「哪些没配」。
///
/// - 每一项都登记进 <see cref="EAppSettingRegistry" /> 这一张总表。
/// - 登记本身不触发读取、不抛异常、不连外部资源（读配置的动作发生在值真正被取用时）。
/// - 构造宿主时调用本类的 <see cref="Summarize" /> 或 <see cref="Describe" />，即可在启动日志里看到「这套约定这次配了几项、用的什么值」，
///   使用兜底默认值的项在这一扫眼里就能看出来。
///
/// 本类是纯读取，不负责「没配就启动失败」。
/// </summary>
public static class EAppSetting {
    #region 约定项登记（未配置时的默认值）

    // —— Swagger ——
    private static readonly EAppSettingItem<bool> SwaggerOpenItem = new(
        "Swagger:Open",
        false,
        "是否启用 Swagger 文档页。非生产环境始终开启，生产环境需显式置 true。"
    );

    /// <summary>
    /// An empty-string default like this one means the reader must apply its own fallback when the
    /// value is empty; while unconfigured, Describe prints this item as &lt;空&gt;. Fields register
    /// in the order they appear, so moving one changes its position in All and in the Describe
    /// output.
    /// </summary>
    private static readonly EAppSettingItem<string> SwaggerTitleItem = new(
        "Swagger:Title",
        string.Empty,
        "文档标题。留空时取「启动程序集名去掉 .WebApi 后缀」。"
    );

    /// <summary>
    /// The default is empty, so an unset item and one set to whitespace look the same here:
    /// IsConfigured treats blank raw text as not configured.
    /// </summary>
    private static readonly EAppSettingItem<string> SwaggerDescriptionItem = new(
        "Swagger:Description",
        string.Empty,
        "文档描述。留空时为「{标题} 接口文档」。"
    );

    /// <summary>
    /// The default stored here is empty, not v1; the v1 in the description has to come from
    /// whatever code reads Version.
    /// </summary>
    private static readonly EAppSettingItem<string> SwaggerVersionItem = new(
        "Swagger:Version",
        string.Empty,
        "文档版本徽标。留空时为 v1。"
    );

    // —— 授权 ——
    private static readonly EAppSettingItem<bool> AuthorizationAllowAnonymousItem = new(
        "Authorization:AllowAnonymous",
        false,
        "是否放行全部请求（本地联调专用）。默认 false，生产环境严禁打开。"
    );

    /// <summary>
    /// Unlike most string items, this default is non-empty. With nothing configured, Describe
    /// prints [默认] with BribeVik.Token as the value, and the item still counts in Unconfigured,
    /// because that list means no raw text, not an empty value.
    /// </summary>
    private static readonly EAppSettingItem<string> AuthorizationAuthNameItem = new(
        "Authorization:AuthName",
        "BribeVik.Token",
        "承载 Token 的请求头名。默认 BribeVik.Token，取 Token 与 Swagger 鉴权按钮都会用它。"
    );

    /// <summary>
    /// The trailing true sets IsSecret, so GetDisplayValue and ToString report only whether a key
    /// is present, never its text; the default is empty.
    /// </summary>
    private static readonly EAppSettingItem<string> AuthorizationJwtKeyItem = new(
        "Authorization:JwtKey",
        string.Empty,
        "JWT 签名密钥。默认留空，此时 JwtHelper 不签发也不校验登录凭证（必须配置）。",
        true
    );

    // —— 应用标识 ——
    private static readonly EAppSettingItem<string> AppInfoAppIdItem = new(
        "AppInfo:AppID",
        string.Empty,
        "应用 ID，仅用于告警邮件正文。"
    );

    /// <summary>
    /// AppCode and AppName are reachable through both the AppInfo group and the flat AppInfo_
    /// properties; both paths read this same item and see the same value.
    /// </summary>
    private static readonly EAppSettingItem<string> AppInfoAppCodeItem = new(
        "AppInfo:AppCode",
        string.Empty,
        "应用编码，出现在告警邮件标题里。"
    );

    private static readonly EAppSettingItem<string> AppInfoAppNameItem = new(
        "AppInfo:AppName",
        string.Empty,
        "应用名称，出现在告警邮件标题里。"
    );

    // —— 异常邮件 ——
    private static readonly EAppSettingItem<bool> ExceptionIsMailItem = new(
        "Exception:IsMail",
        false,
        "发生未处理异常时是否发告警邮件。默认 false（邮件是可选能力，不该拖住宿主）。"
    );

    /// <summary>
    /// The item returns the whole comma-separated string; splitting it into addresses is left to
    /// the consumer.
    /// </summary>
    private static readonly EAppSettingItem<string> ExceptionMailToItem = new(
        "Exception:MailTo",
        string.Empty,
        "告警邮件收件人，多个用逗号分隔。"
    );

    /// <summary>
    /// Per the description, the empty default stands for no level filter; this item does not parse
    /// or check the list.
    /// </summary>
    private static readonly EAppSettingItem<string> ExceptionMailLevelsItem = new(
        "Exception:MailLevels",
        string.Empty,
        "触发告警的异常级别白名单（Error / Warning，逗号分隔）。留空 = 不限级别。"
    );

    // —— Redis 缓存 ——
    private static readonly EAppSettingItem<string> RedisConnectionStringNameItem = new(
        "RedisCache:ConnectionStringName",
        "Redis",
        "连接配置名，对应 ConnectionStrings:{Name}。默认 Redis，与数据库连接走同一套解析。"
    );

    /// <summary>
    /// This legacy key stays registered so Describe still lists it; its description says it is
    /// consulted only when the named connection string is absent.
    /// </summary>
    private static readonly EAppSettingItem<string> RedisConnectionStringItem = new(
        "RedisCache:ConnectionString",
        string.Empty,
        "旧版「直接写连接串」的键，仅在按名查不到时兜底；新配置请用 ConnectionStrings:Redis。"
    );

    /// <summary>
    /// Declared as plain int with -1 as the sentinel rather than int?, so when unconfigured
    /// Describe shows -1 instead of &lt;null&gt;.
    /// </summary>
    private static readonly EAppSettingItem<int> RedisDatabaseIdItem = new(
        "RedisCache:DatabaseId",
        -1,
        "目标逻辑库编号；-1 表示用连接串里的默认库。"
    );

    /// <summary>
    /// With the default prefix E, a cache named User and key 42 would follow the described format
    /// as E:User:42.
    /// </summary>
    private static readonly EAppSettingItem<string> RedisKeyPrefixItem = new(
        "RedisCache:KeyPrefix",
        "E",
        "全局键前缀，键格式为 {前缀}:{缓存名}:{键}，用于同实例上隔离应用/环境。默认 E。"
    );

    /// <summary>
    /// T is int? with a null default, so GetDisplayValue takes its null branch and prints
    /// &lt;null&gt; when Value comes back as this default.
    /// </summary>
    private static readonly EAppSettingItem<int?> RedisConnectTimeoutMsItem = new(
        "RedisCache:ConnectTimeoutMs",
        null,
        "连接超时（毫秒），留空用驱动默认值。"
    );

    /// <summary>
    /// Same nullable shape as ConnectTimeoutMs: null means leave the driver's own timeout in place.
    /// </summary>
    private static readonly EAppSettingItem<int?> RedisSyncTimeoutMsItem = new(
        "RedisCache:SyncTimeoutMs",
        null,
        "同步命令超时（毫秒），留空用驱动默认值。"
    );

    /// <summary>
    /// This is only a flag that gets read; nothing in this class opens a connection.
    /// </summary>
    private static readonly EAppSettingItem<bool> RedisAbortOnConnectFailItem = new(
        "RedisCache:AbortOnConnectFail",
        false,
        "连不上 Redis 时是否直接抛异常。默认 false：Redis 不可用也不会把宿主启动拖垮，交由驱动后台重连。"
    );

    // —— 邮件 ——
    private static readonly EAppSettingItem<string> EmailDefaultFromAddressItem = new(
        "Email:DefaultFromAddress",
        string.Empty,
        "默认发件人地址。缺失时邮件发送会直接报错，属业务必填项。"
    );

    private static readonly EAppSettingItem<string> EmailDefaultFromDisplayNameItem = new(
        "Email:DefaultFromDisplayName",
        string.Empty,
        "默认发件人显示名。"
    );

    private static readonly EAppSettingItem<string> EmailSmtpHostItem = new(
        "Email:Smtp:Host",
        string.Empty,
        "SMTP 服务器地址。"
    );

    /// <summary>
    /// The default port 25 is a plain int. The description pairs 465 with EnableSsl true and 587
    /// with STARTTLS, but the two settings are not checked against each other here.
    /// </summary>
    private static readonly EAppSettingItem<int> EmailSmtpPortItem = new(
        "Email:Smtp:Port",
        25,
        "SMTP 端口。默认 25；SSL 常用 465，STARTTLS 常用 587。"
    );

    private static readonly EAppSettingItem<string> EmailSmtpUserNameItem = new(
        "Email:Smtp:UserName",
        string.Empty,
        "SMTP 登录用户名。"
    );

    /// <summary>
    /// One of three items in this class constructed with secret set to true, with JwtKey and
    /// AccessKeySecret. Masking in Describe depends only on that flag.
    /// </summary>
    private static readonly EAppSettingItem<string> EmailSmtpPasswordItem = new(
        "Email:Smtp:Password",
        string.Empty,
        "SMTP 登录密码或授权码。",
        true
    );

    private static readonly EAppSettingItem<string> EmailSmtpDomainItem = new(
        "Email:Smtp:Domain",
        string.Empty,
        "SMTP 登录域，通常留空。"
    );

    private static readonly EAppSettingItem<bool> EmailSmtpEnableSslItem = new(
        "Email:Smtp:EnableSsl",
        false,
        "是否启用 SSL。默认 false；465 端口需置 true。"
    );

    private static readonly EAppSettingItem<bool> EmailSmtpUseDefaultCredentialsItem = new(
        "Email:Smtp:UseDefaultCredentials",
        false,
        "是否使用集成身份验证（域环境）。默认 false。"
    );

    /// <summary>
    /// Kept as a string rather than an enum, so any text is accepted here; names such as StartTls
    /// are interpreted by the consumer, and empty leaves the choice to MailKit.
    /// </summary>
    private static readonly EAppSettingItem<string> EmailSmtpSecureSocketOptionItem = new(
        "Email:Smtp:SecureSocketOption",
        string.Empty,
        "TLS 模式：None / Auto / SslOnConnect / StartTls / StartTlsWhenAvailable。留空则由 MailKit 按端口自动判断（465 → SslOnConnect）。"
    );

    // —— 短信 ——
    private static readonly EAppSettingItem<string> SmsAccessKeyIdItem = new(
        "SMS:AccessKeyId",
        string.Empty,
        "阿里云短信 AccessKeyId。"
    );

    /// <summary>
    /// Marked secret while AccessKeyId above is not, so Describe prints the id in plain text and
    /// masks only this one.
    /// </summary>
    private static readonly EAppSettingItem<string> SmsAccessKeySecretItem = new(
        "SMS:AccessKeySecret",
        string.Empty,
        "阿里云短信 AccessKeySecret。",
        true
    );

    // —— 验证管道 ——
    private static readonly EAppSettingItem<bool> ValidationEnableItem = new(
        "Validation:Enable",
        true,
        "是否启用请求验证管道（EValidator<T> 自动校验）。默认 true；验证管道本身是叠加能力，没有验证器时该开关无效果，仅在需要紧急关闭时使用。"
    );

    // —— XML SQL 脚本 ——
    private static readonly EAppSettingItem<string> XmlSourcesRootPathItem = new(
        "XmlSources:RootPath",
        string.Empty,
        "XML SQL 脚本目录，可配多个（按分隔符拆开）。留空则用约定目录名 XMLSources。"
    );

    // —— 工作单元 ——
    private static readonly EAppSettingItem<bool> UnitOfWorkWarnOnWriteWithoutUowItem = new(
        "UnitOfWork:WarnOnWriteWithoutUow",
        true,
        "仓储写操作（Save / BatchSave / Delete）在没有工作单元时是否打告警日志。默认 true。"
        + "仓储的写操作只挂变更跟踪、不立即提交，由工作单元统一 SaveChanges ——"
        + "因此在 AfterCommit 处理器、后台任务这类「请求事务已收尾」的地方写库，若忘了自带 EUnitOfWorkScope.Begin + Commit，数据会静默不落库且不报错。"
        + "本开关就是为了让这种静默失效变成一条可见的 Warn。"
    );
    // —— MongoDB ——

    private static readonly EAppSettingItem<string> MongoConnectionStringNameItem = new(
        "Mongo:ConnectionStringName",
        "Mongo",
        "未标注 [EConnectionStringName] 的 Mongo 上下文默认使用的连接配置名，对应 ConnectionStrings:{Name}。默认 Mongo。"
    );

    /// <summary>
    /// Defaults to true, so with no setting the indexes are created at start; turning it off only
    /// changes the value that is read here.
    /// </summary>
    private static readonly EAppSettingItem<bool> MongoEnsureIndexesOnStartItem = new(
        "Mongo:EnsureIndexesOnStart",
        true,
        "启动时是否按上下文声明创建索引。默认 true ——索引没建起来时查询会全表扫描，而这类问题往往到数据量上来才暴露，届时已难以补救。"
        + "关掉它的正当理由是「索引由运维脚本统一管理」。"
    );

    /// <summary>
    /// Another true default, so with nothing configured the standalone warning stays on.
    /// </summary>
    private static readonly EAppSettingItem<bool> MongoWarnOnStandaloneItem = new(
        "Mongo:WarnOnStandalone",
        true,
        "连到单机 mongod（不支持多文档事务）时是否打告警。默认 true。"
        + "单机实例上的写操作无法参与跨库事务，这条告警是为了让「跨库强一致不可用」这件事在启动日志里可见，而不是等出现数据不一致才被发现。"
    );
    // —— 客户端调用代理 ——

    private static readonly EAppSettingItem<int> ProxyTimeoutMsItem = new(
        "Proxy:TimeoutMs",
        30000,
        "客户端代理（EProxyBase / EClientBase）单次 HTTP 调用的默认超时（毫秒）。"
        + "优先级：Proxy 显式设置的 TimeoutMs（统一下发给该服务的全部 Client） > Client 自身的 TimeoutMs > 本项默认值。"
    );

    private static readonly EAppSettingItem<bool> ProxyThrowOnBusinessFailureItem = new(
        "Proxy:ThrowOnBusinessFailure",
        false,
        "客户端代理调用返回的业务失败（response.IsSuccess == false）是否直接抛 EBizException。"
        + "默认 false：原样返回响应，由调用方判断 IsSuccess；设 true 后可用异常流统一处理。"
    );

    private static readonly EAppSettingItem<bool> ProxyForwardHeadersItem = new(
        "Proxy:ForwardHeaders",
        true,
        "客户端代理发请求时是否把入站 HTTP 请求头透传给下游（鉴权 Token、链路追踪、语言等）。"
        + "协议层 / 传输层 / 内容层等结构上不可透传的头恒被排除，不由此开关控制；无 HttpContext（后台任务、控制台宿主、单测）时静默跳过。默认 true。"
    );

    /// <summary>
    /// This item holds the raw text only. Proxy.ForwardHeaderExcludeList passes that text to
    /// EForwardedHeaders.ParseExcludes on every read, and nothing is cached.
    /// </summary>
    private static readonly EAppSettingItem<string> ProxyForwardHeaderExcludesItem = new(
        "Proxy:ForwardHeaderExcludes",
        string.Empty,
        "在「结构上不可透传」清单之外，额外要排除的请求头（逗号或分号分隔，大小写不敏感）。典型取值 Cookie —— 服务间调用通常不该带浏览器会话。默认空。"
    );

    /// <summary>
    /// Working from the description: the default 3 gives 1 + 3 = 4 requests at most, and a
    /// configured 15 would be clamped to 10, giving 11. No clamping happens in this class; Value
    /// returns the number as configured.
    /// </summary>
    private static readonly EAppSettingItem<int> ProxyMaxRetriesItem = new(
        "Proxy:MaxRetries",
        3,
        "出站调用失败后的重试次数（不含首次，总请求数 = 1 + 本值；钳制 0–10）。默认 3。"
        + "只重试明确值得再试的瞬态失败：网络层失败、HTTP 408 / 425 / 429 / 502 / 503 / 504。401 等其它 4xx、500、业务失败、反序列化失败一律不重试 —— POST 非幂等，重发有副作用风险。"
    );

    /// <summary>
    /// Using the description's formula, a base of 200 gives waits of 200, 400 and 800 ms for
    /// retries 1 to 3, each plus up to 20% (at most 240, 480, 960). At a base of 5000, the seventh
    /// retry computes 320000 and is capped at 30000.
    /// </summary>
    private static readonly EAppSettingItem<int> ProxyRetryBaseDelayMsItem = new(
        "Proxy:RetryBaseDelayMs",
        200,
        "重试退避基数（毫秒）：第 n 次重试等待「基数 × 2^(n-1)」并叠加 0–20% 抖动，单次封顶 30000 毫秒，基数钳制 0–5000。默认 200；设 0 表示立即重试（不等待）。"
    );

    /// <summary>
    /// With the default false, timeouts stay out of the MaxRetries budget unless this is turned on.
    /// </summary>
    private static readonly EAppSettingItem<bool> ProxyRetryOnTimeoutItem = new(
        "Proxy:RetryOnTimeout",
        false,
        "调用超时是否重试。默认 false —— POST 非幂等，超时意味着请求已发出、下游可能已经执行完，重发可能产生重复数据。确认下游接口幂等后再打开。"
    );

    /// <summary>
    /// True here is only one of four gates. Exception:IsMail defaults to false, so nothing is
    /// mailed until that key is configured as well.
    /// </summary>
    private static readonly EAppSettingItem<bool> ProxyMailOnExceptionItem = new(
        "Proxy:MailOnException",
        true,
        "出站调用（EClientBase 调用失败 / EProxyBase 地址决策失败）是否发告警邮件。默认 true，但仍受宿主的 Exception:IsMail / Exception:MailTo / Exception:MailLevels 约束，四道闸门全开才真发信，同类告警 5 秒内只发一封。"
    );

    private static readonly EAppSettingItem<bool> ProxyUseSystemProxyItem = new(
        "Proxy:UseSystemProxy",
        false,
        "出站 HTTP 调用（EClientBase）是否沿用宿主机的系统代理（Windows 系统代理 / HTTP(S)_PROXY 环境变量）。"
        + "默认 false：服务端服务间调用一律直连 —— 宿主机残留的代理进程（如开发环境的抓包工具）会把服务间调用劫持到 127.0.0.1 随机端口上，代理出不了网时全部请求 502。"
        + "确需经代理出网的宿主（如内网穿透环境）再显式打开。"
    );
    // —— 请求链路 ——

    private static readonly EAppSettingItem<string> TraceHeaderNameItem = new(
        "Trace:HeaderName",
        "X-Trace-Id",
        "追踪标识的请求/响应头名。请求带此头时用其值作为 TraceId（跨服务串联链路），否则用 ASP.NET Core 的 TraceIdentifier；响应始终回写同名头。留空表示只用 TraceIdentifier。"
    );

    // —— 请求幂等 ——

    private static readonly EAppSettingItem<string> IdempotencyHeaderNameItem = new(
        "Idempotency:HeaderName",
        "X-Idempotency-Key",
        "幂等键的请求头名，配合 [EIdempotent] 使用。请求不带此头时不做幂等控制。"
    );

    /// <summary>
    /// 86400 = 24 × 60 × 60 seconds. The value is kept as int seconds, so a consumer needing a
    /// TimeSpan converts it.
    /// </summary>
    private static readonly EAppSettingItem<int> IdempotencyTtlSecondsItem = new(
        "Idempotency:TtlSeconds",
        86400,
        "幂等记录在缓存中的保留时长（秒）。默认 86400（24 小时），窗口内同键重复请求回放首次响应。"
    );

    #endregion

    #region 约定项取值入口（按功能块分组，委托到上述登记项）

    // 以下分组是「对外的取值入口」，值来自上方登记的同一批配置键。
    // 使用方按「功能块」点取一项约定（如 EAppSetting.Swagger.Open）。

    // —— Swagger ——
    /// <summary>Swagger 配置入口。</summary>
    public static class Swagger {
        /// <summary>是否启用 Swagger 文档页。非生产环境始终开启，生产环境需显式置 true。</summary>
        public static bool Open => SwaggerOpenItem.Value;

        /// <summary>文档标题。留空时取「启动程序集名去掉 .WebApi 后缀」。</summary>
        public static string Title => SwaggerTitleItem.Value;

        /// <summary>文档描述。留空时为「{标题} 接口文档」。</summary>
        public static string Description => SwaggerDescriptionItem.Value;

        /// <summary>文档版本徽标。留空时为 v1。</summary>
        public static string Version => SwaggerVersionItem.Value;
    }

    // 注：Trace / Idempotency / Authorization / AppInfo / ExceptionPolicy 分组见文件后部。

    /// <summary>Redis 配置入口。</summary>
    public static class Redis {
        /// <summary>连接配置名，对应 ConnectionStrings:{Name}。</summary>
        public static string ConnectionStringName => RedisConnectionStringNameItem.Value;

        /// <summary>
        /// 旧版「直接写连接串」的键，仅在按名查不到时兜底。
        /// </summary>
        public static string ConnectionString => RedisConnectionStringItem.Value;

        /// <summary>目标逻辑库编号；-1 表示用连接串里的默认库。</summary>
        public static int DatabaseId => RedisDatabaseIdItem.Value;

        /// <summary>全局键前缀，键格式为 {前缀}:{缓存名}:{键}。</summary>
        public static string KeyPrefix => RedisKeyPrefixItem.Value;

        /// <summary>连接超时（毫秒）；null 表示用驱动默认值。</summary>
        public static int? ConnectTimeoutMs => RedisConnectTimeoutMsItem.Value;

        /// <summary>同步命令超时（毫秒）；null 表示用驱动默认值。</summary>
        public static int? SyncTimeoutMs => RedisSyncTimeoutMsItem.Value;

        /// <summary>连不上 Redis 时是否直接抛异常；默认 false。</summary>
        public static bool AbortOnConnectFail => RedisAbortOnConnectFailItem.Value;
    }

    /// <summary>邮件配置入口（默认发件人）。</summary>
    public static class Email {
        /// <summary>默认发件人地址。</summary>
        public static string DefaultFromAddress => EmailDefaultFromAddressItem.Value;

        /// <summary>默认发件人显示名。</summary>
        public static string DefaultFromDisplayName => EmailDefaultFromDisplayNameItem.Value;
        // —— SMTP ——

        /// <summary>SMTP 配置入口。</summary>
        public static class Smtp {
            /// <summary>SMTP 服务器地址。</summary>
            public static string Host => EmailSmtpHostItem.Value;

            /// <summary>SMTP 端口。SSL 常用 465，STARTTLS 常用 587。</summary>
            public static int Port => EmailSmtpPortItem.Value;

            /// <summary>SMTP 登录用户名。</summary>
            public static string UserName => EmailSmtpUserNameItem.Value;

            /// <summary>SMTP 登录密码或授权码。</summary>
            public static string Password => EmailSmtpPasswordItem.Value;

            /// <summary>SMTP 登录域。</summary>
            public static string Domain => EmailSmtpDomainItem.Value;

            /// <summary>是否启用 SSL；465 端口需置 true。</summary>
            public static bool EnableSsl => EmailSmtpEnableSslItem.Value;

            /// <summary>是否使用集成身份验证（域环境）。</summary>
            public static bool UseDefaultCredentials => EmailSmtpUseDefaultCredentialsItem.Value;

            /// <summary>TLS 模式；留空则由实现按端口自动判断。</summary>
            public static string SecureSocketOption => EmailSmtpSecureSocketOptionItem.Value;
        }
    }

    /// <summary>短信配置入口。</summary>
    public static class Sms {
        /// <summary>阿里云短信 AccessKeyId。</summary>
        public static string AccessKeyId => SmsAccessKeyIdItem.Value;

        /// <summary>阿里云短信 AccessKeySecret。</summary>
        public static string AccessKeySecret => SmsAccessKeySecretItem.Value;
    }

    /// <summary>XML SQL 脚本配置入口。</summary>
    public static class XmlSources {
        /// <summary>XML SQL 脚本目录，可配多个；留空用约定目录名 XMLSources。</summary>
        public static string RootPath => XmlSourcesRootPathItem.Value;
    }

    /// <summary>请求验证管道配置入口。</summary>
    public static class Validation {
        /// <summary>是否启用请求验证管道；默认 true。</summary>
        public static bool Enable => ValidationEnableItem.Value;
    }

    /// <summary>工作单元配置入口。</summary>
    public static class UnitOfWork {
        /// <summary>没有工作单元却执行写操作时是否打 Warn；默认 true。</summary>
        public static bool WarnOnWriteWithoutUow => UnitOfWorkWarnOnWriteWithoutUowItem.Value;
    }

    /// <summary>MongoDB 配置入口。</summary>
    public static class Mongo {
        /// <summary>上下文未声明时默认使用的连接配置名，对应 ConnectionStrings:{Name}；默认 Mongo。</summary>
        public static string ConnectionStringName => MongoConnectionStringNameItem.Value;

        /// <summary>启动时是否按声明创建索引；默认 true。</summary>
        public static bool EnsureIndexesOnStart => MongoEnsureIndexesOnStartItem.Value;

        /// <summary>连到单机 mongod 时是否打告警；默认 true。</summary>
        public static bool WarnOnStandalone => MongoWarnOnStandaloneItem.Value;
    }

    /// <summary>客户端调用代理（EProxyBase / EClientBase）配置入口。</summary>
    public static class Proxy {
        /// <summary>调用代理默认超时（毫秒）；默认 30000。</summary>
        public static int TimeoutMs => ProxyTimeoutMsItem.Value;

        /// <summary>业务失败是否抛 EBizException；默认 false。</summary>
        public static bool ThrowOnBusinessFailure => ProxyThrowOnBusinessFailureItem.Value;

        /// <summary>发请求时是否透传入站请求头；默认 true。</summary>
        public static bool ForwardHeaders => ProxyForwardHeadersItem.Value;

        /// <summary>在结构清单之外额外排除的请求头原文（逗号或分号分隔，大小写不敏感）。</summary>
        public static string ForwardHeaderExcludes => ProxyForwardHeaderExcludesItem.Value;

        /// <summary>额外排除的请求头解析后的列表。</summary>
        public static string[] ForwardHeaderExcludeList => Client.EForwardedHeaders.ParseExcludes(ForwardHeaderExcludes);

        /// <summary>瞬态失败时出站调用的重试次数（不含首次，钳制 0–10）；默认 3。</summary>
        public static int MaxRetries => ProxyMaxRetriesItem.Value;

        /// <summary>重试退避基数（毫秒；第 n 次重试等 基数 × 2^(n-1) + 抖动，钳制 0–5000 / 单次封顶 30000）；默认 200，0 = 立即重试。</summary>
        public static int RetryBaseDelayMs => ProxyRetryBaseDelayMsItem.Value;

        /// <summary>调用超时是否重试；默认 false（POST 非幂等，重发可能产生重复数据）。</summary>
        public static bool RetryOnTimeout => ProxyRetryOnTimeoutItem.Value;

        /// <summary>出站调用失败是否发告警邮件（受宿主邮件配置约束）；默认 true。</summary>
        public static bool MailOnException => ProxyMailOnExceptionItem.Value;

        /// <summary>出站 HTTP 调用是否沿用宿主机系统代理；默认 false（直连）。</summary>
        public static bool UseSystemProxy => ProxyUseSystemProxyItem.Value;
    }

    #endregion

    #region 平铺取值入口（委托到同名分组）

    /// <summary>是否启用 Swagger 文档页；同 <see cref="Swagger.Open" />。</summary>
    public static bool Swagger_Open => Swagger.Open;

    /// <summary>文档标题；同 <see cref="Swagger.Title" />。</summary>
    public static string Swagger_Title => Swagger.Title;

    /// <summary>文档描述；同 <see cref="Swagger.Description" />。</summary>
    public static string Swagger_Description => Swagger.Description;

    /// <summary>文档版本徽标；同 <see cref="Swagger.Version" />。</summary>
    public static string Swagger_Version => Swagger.Version;

    /// <summary>是否放行全部请求；同 <see cref="Authorization.AllowAnonymous" />。</summary>
    public static bool Authorization_AllowAnonymous => Authorization.AllowAnonymous;

    /// <summary>承载 Token 的请求头名；同 <see cref="Authorization.AuthName" />。</summary>
    public static string Authorization_AuthName => Authorization.AuthName;

    /// <summary>应用 ID；同 <see cref="AppInfo.AppID" />。</summary>
    public static string AppInfo_AppID => AppInfo.AppID;

    /// <summary>应用编码；同 <see cref="AppInfo.AppCode" />。</summary>
    public static string AppInfo_AppCode => AppInfo.AppCode;

    /// <summary>应用名称；同 <see cref="AppInfo.AppName" />。</summary>
    public static string AppInfo_AppName => AppInfo.AppName;

    /// <summary>是否发告警邮件；同 <see cref="ExceptionPolicy.IsMail" />。</summary>
    public static bool Exception_IsMail => ExceptionPolicy.IsMail;

    /// <summary>告警邮件收件人；同 <see cref="ExceptionPolicy.MailTo" />。</summary>
    public static string Exception_MailTo => ExceptionPolicy.MailTo;

    /// <summary>触发告警的异常级别白名单；同 <see cref="ExceptionPolicy.MailLevels" />。</summary>
    public static string Exception_MailLevels => ExceptionPolicy.MailLevels;

    #endregion

    #region 约定项分组（配置键与默认值契约不变，未配置时返回契约默认值）

    /// <summary>追踪标识配置入口（登记键 Trace:HeaderName）。</summary>
    public static class Trace {
        /// <summary>追踪标识的请求/响应头名，留空表示只用 TraceIdentifier。</summary>
        public static string HeaderName => TraceHeaderNameItem.Value;
    }

    /// <summary>请求幂等配置入口（登记键 Idempotency:*）。</summary>
    public static class Idempotency {
        /// <summary>幂等键的请求头名，配合 [EIdempotent] 使用。</summary>
        public static string HeaderName => IdempotencyHeaderNameItem.Value;

        /// <summary>幂等记录在缓存中的保留时长（秒），窗口内重复请求回放首次响应；默认 86400（24 小时）。</summary>
        public static int TtlSeconds => IdempotencyTtlSecondsItem.Value;
    }

    /// <summary>授权配置入口（登记键 Authorization:*）。</summary>
    public static class Authorization {
        /// <summary>是否放行全部请求（本地联调专用），默认 false。</summary>
        public static bool AllowAnonymous => AuthorizationAllowAnonymousItem.Value;

        /// <summary>承载 Token 的请求头名，默认 BribeVik.Token。</summary>
        public static string AuthName => AuthorizationAuthNameItem.Value;

        /// <summary>JWT 签名密钥；默认留空，此时 JwtHelper 不签发也不校验登录凭证。</summary>
        public static string JwtKey => AuthorizationJwtKeyItem.Value;
    }

    /// <summary>应用标识配置入口（登记键 AppInfo:*）。</summary>
    public static class AppInfo {
        /// <summary>应用 ID（告警邮件正文）。</summary>
        public static string AppID => EAppSetting.AppInfoAppIdItem.Value;

        /// <summary>应用编码（告警邮件标题）。</summary>
        public static string AppCode => EAppSetting.AppInfoAppCodeItem.Value;

        /// <summary>应用名称（告警邮件标题）。</summary>
        public static string AppName => EAppSetting.AppInfoAppNameItem.Value;
    }

    /// <summary>异常邮件告警配置入口（登记键 Exception:*）。</summary>
    public static class ExceptionPolicy {
        /// <summary>是否发生未处理异常时发送告警邮件，默认 false。</summary>
        public static bool IsMail => ExceptionIsMailItem.Value;

        /// <summary>告警邮件收件人，多个用逗号分隔。</summary>
        public static string MailTo => ExceptionMailToItem.Value;

        /// <summary>触发告警的异常级别白名单（Error / Warning，逗号分隔），留空不限级别。</summary>
        public static string MailLevels => ExceptionMailLevelsItem.Value;
    }

    #endregion

    #region 注册表视图

    /// <summary>
    /// 显式静态构造函数：首次调用本类任一成员（包括 <see cref="Summarize" /> / <see cref="Describe" />）之前，
    /// 上面的约定项都已构造并登记。
    /// </summary>
    static EAppSetting() { }

    /// <summary>
    /// 当前进程登记的全部约定项（只读快照）。约定项在构造时登记自身，登记顺序即 <see cref="All" /> 的枚举顺序。
    /// </summary>
    public static IReadOnlyList<IEAppSettingItem> All => EAppSettingRegistry.All;

    /// <summary>仅「没配置」的约定项（宿主用它列出应该要检查的项）。</summary>
    public static IReadOnlyList<IEAppSettingItem> Unconfigured => All.Where(item => !item.IsConfigured).ToArray();

    /// <summary>仅已配置的约定项。</summary>
    public static IReadOnlyList<IEAppSettingItem> Configured => All.Where(item => item.IsConfigured).ToArray();

    /// <summary>
    /// 一行摘要：一共登记了几项、其中几项没配。构造宿主时打印这一行最合适 ——
    /// 它让「这次有没有用到一堆兜底默认值」这件一眼看不出的事变得显眼。
    /// </summary>
    public static string Summarize() {
        // All reads the registry directly and touches none of this class's fields. The explicit
        // static constructor is what guarantees the field initializers above have run and
        // registered before this line.
        var all      = All;
        // Unconfigured re-reads All and each item's raw value, so this is a second snapshot. The
        // configured count is derived by subtraction instead of a third pass through Configured.
        var notConf  = Unconfigured;

        // Example: with 50 items registered and 38 unconfigured, this yields 框架配置项共 50 项：显式配置 12
        // 项，其余 38 项使用默认值.
        return $"框架配置项共 {all.Count} 项：" +
               $"显式配置 {all.Count - notConf.Count} 项，" +
               $"其余 {notConf.Count} 项使用默认值";
    }

    /// <summary>
    /// 逐项明细，日志打印用。每项写出当前取到的值（密钥项打码），并标出是显式配置还是默认值。
    /// </summary>
    public static string Describe() {
        var builder = new System.Text.StringBuilder();
        // The summary heads the detail followed by a full-width colon and a newline, so the first
        // line of Describe is Summarize plus that colon.
        builder.Append(Summarize()).AppendLine("：");

        // Each iteration reads the item's raw text for the tag and, for non-secret items, the
        // typed value for display, so configuration is consulted at least twice per item.
        foreach (var item in All) {
            // A line comes out like "  [显式] Proxy:TimeoutMs = 5000   // …". The tag reflects only
            // whether raw text is present, so an item explicitly set to its default value still
            // shows [显式].
            builder.Append(item.IsConfigured ? "  [显式] " : "  [默认] ")
                   .Append(item.Key).Append(" = ").Append(item.GetDisplayValue());

            // The constructor turns a null description into empty, so this check is what drops the
            // trailing comment marker for items without a description.
            if (!string.IsNullOrEmpty(item.Description))
                builder.Append("   // ").Append(item.Description);
            builder.AppendLine();
        }

        return builder.ToString();
    }

    #endregion
}

/// <summary>约定项的注册表。约定项在构造时登记自身，登记顺序即构造顺序。</summary>
internal static class EAppSettingRegistry {
    /// <summary>
    /// A concurrent FIFO queue keeps insertion order and never removes or deduplicates entries:
    /// constructing two items with the same key lists that key twice.
    /// </summary>
    private static readonly ConcurrentQueue<IEAppSettingItem> Items = new();

    /// <summary>
    /// The item constructor is public and calls this, so items created outside EAppSetting land
    /// here too and are counted by Summarize and Describe.
    /// </summary>
    internal static void Register(IEAppSettingItem item) => Items.Enqueue(item);

    /// <summary>
    /// ToArray copies the queue, so each caller gets its own array and later registrations don't
    /// appear in an array already returned.
    /// </summary>
    internal static IReadOnlyList<IEAppSettingItem> All => Items.ToArray();
}

/// <summary>
/// 一项框架约定配置：配置键 + 契约默认值 + 用途说明。本身不触发读取；构造时登记到注册表。
/// </summary>
/// <typeparam name="T">配置值类型（可空类型表示该项本身允许留空）。</typeparam>
public sealed class EAppSettingItem<T> : IEAppSettingItem {
    public EAppSettingItem(string key, T defaultValue, string description, bool secret = false) {
        // A null, empty or whitespace key throws here. Because items are built in static field
        // initializers, such a throw surfaces as a TypeInitializationException on first use of
        // EAppSetting.
        Key = string.IsNullOrWhiteSpace(key)
            ? throw new ArgumentException("配置键不能为空。", nameof(key))
            : key;
        DefaultValue = defaultValue;
        // A null description becomes empty, so Describe's check and concatenation never meet null.
        Description  = description ?? string.Empty;
        IsSecret     = secret;
        // Registration is the last statement, so the registry only receives items whose Key,
        // DefaultValue, Description and IsSecret are already assigned.
        EAppSettingRegistry.Register(this);
    }

    /// <summary>配置键，形如「Redis:Host」。</summary>
    public string Key { get; }

    /// <summary>契约默认值（配置缺失或取不到时的兜底）。</summary>
    public T DefaultValue { get; }

    /// <summary>用途说明，面向运维/宿主使用者。</summary>
    public string Description { get; }

    /// <summary>是否密钥/口令类配置；密钥项不把明文写进摘要日志。</summary>
    public bool IsSecret { get; }

    /// <summary>值类型（反射/序列化时用）。</summary>
    public System.Type ValueType => typeof(T);

    /// <summary>
    /// This explicit interface implementation boxes the typed default for the non-generic view; a
    /// null int? default boxes to null.
    /// </summary>
    object? IEAppSettingItem.DefaultValue => DefaultValue;

    /// <summary>配置原文；未配置时返回 null。</summary>
    public string? RawValue => Config.EConfig.GetRaw(Key);

    /// <summary>是否已显式配置（空串与纯空白视为未配置）。</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(RawValue);

    /// <summary>
    /// 取值：与直接调用 <see cref="Config.EConfig.GetAppSetting{T}(string, T)" /> 的返回完全一致
    /// —— 未配置时即为 <see cref="DefaultValue" />，已配置时按同一套类型转换解释。
    /// </summary>
    public T Value => Config.EConfig.GetAppSetting<T>(Key, DefaultValue);

    /// <summary>无类型化取值；供框架批量读取时使用。</summary>
    public object? GetValue() => Value;

    /// <summary>
    /// 供日志打印的取值表述：密钥项只报「已配置 / 未配置」，绝不泄露明文。
    /// </summary>
    public string GetDisplayValue() {
        // The secret branch decides from IsConfigured alone and never evaluates Value, so the
        // typed value of a secret is not read for display.
        if (IsSecret) {
            return IsConfigured ? "******（已配置）" : "******（未配置）";
        }

        T? value = Value;
        // Reached by the nullable Redis timeout items when their value is null.
        if (value is null) return "<null>";

        // A bool prints as True or False. The null-coalesce covers a ToString that returns null.
        string text = value.ToString() ?? string.Empty;
        // Empty text is shown as <空>, so an empty value stays visible in the log instead of the
        // line ending right after the equals sign.
        return text.Length == 0 ? "<空>" : text;
    }

    /// <summary>
    /// Goes through GetDisplayValue, so putting an item into a message masks secrets the same way
    /// Describe does.
    /// </summary>
    public override string ToString() => Key + " = " + GetDisplayValue();
}

/// <summary>框架约定项的非泛型视图，便于批量遍历清点未配置项。</summary>
public interface IEAppSettingItem {
    /// <summary>配置键。</summary>
    string Key { get; }

    /// <summary>契约默认值（装箱）。</summary>
    object? DefaultValue { get; }

    /// <summary>用途说明。</summary>
    string Description { get; }

    /// <summary>是否密钥/口令类配置（密钥项日志只报已配置与否）。</summary>
    bool IsSecret { get; }

    /// <summary>配置原文；未配置时为 null。</summary>
    string? RawValue { get; }

    /// <summary>是否已配置。</summary>
    bool IsConfigured { get; }

    /// <summary>取值，行为同 <see cref="Config.EConfig.GetAppSetting{T}(string, T)" />。</summary>
    object? GetValue();

    /// <summary>供日志打印的取值表述（密钥项打码）。</summary>
    string GetDisplayValue();
}
