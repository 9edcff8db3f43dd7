/*
 * Decides which headers of the incoming request may be copied onto an outgoing call. IsForwardable
 * rejects blank names, a fixed set of content, hop-by-hop and negotiation headers, and any name in
 * a caller-supplied exclude list, comparing each name ignoring case; ParseExcludes turns a
 * delimited configuration string into that list.
 */
using System;
using System.Collections.Generic;

namespace BribeVik.Framework.Client
{
    /// <summary>
    /// 调用链头透传的判定规则（纯函数，无状态，便于单测）：
    /// 入站请求的传输层头（body / encoding / 逐跳头）必须剥离——它们描述的是「上一跳」，
    /// 转发到下游会与下游自身的 StringContent / HttpContent 标头冲突、造成错包。
    /// </summary>
    internal static class EForwardedHeaders
    {
        /// <summary>框架内建黑名单：永不跨服务转发的「描述上一跳」头（大小写不敏感）</summary>
        private static readonly HashSet<string> StructurallyBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Content-Length",   // 下游自算，透传会错包
            "Content-Type",     // 下游自算 application/json
            "Content-Encoding",
            "Content-Language",
            "Content-Location",
            "Content-Range",
            "Content-MD5",
            "Content-Disposition",
            "Connection",       // 逐跳
            "Keep-Alive",
            "Proxy-Connection",
            "Proxy-Authenticate",
            "Proxy-Authorization",
            "TE",
            "Trailer",
            "Transfer-Encoding",
            "Upgrade",
            "Expect",
            "Host",             // 下游根据 BaseUrl 重算
            "Accept",
            "Accept-Encoding"
        };

        /// <summary>入站头是否可以透传到下游（大小写不敏感比较）</summary>
        internal static bool IsForwardable(string name, IReadOnlyCollection<string> extraExcludes)
        {
            // The built-in names take precedence, and no exclude list can re-enable them through
            // this method.
            if (string.IsNullOrWhiteSpace(name) || StructurallyBlocked.Contains(name))
            {
                return false;
            }

            // A null or empty exclude list means only the built-in set applies.
            if (extraExcludes != null && extraExcludes.Count > 0)
            {
                foreach (var excluded in extraExcludes)
                {
                    if (string.Equals(excluded, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>解析「额外排除头」配置（支持逗号/分号/空格分隔，去空白）</summary>
        internal static string[] ParseExcludes(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<string>();
            }

            // Example: "X-Trace, X-User;;Cookie" gives X-Trace, X-User and Cookie; empty pieces
            // are dropped and each piece is trimmed.
            return raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
