/*
 * Issues and reads HMAC-SHA256 tokens whose payload carries a local-time TimeOut entry. One shared
 * encoder and decoder serve every method, and ResolveKey picks the signing key for both
 * directions. Readers decode with signature verification, compare TimeOut to the clock themselves,
 * and turn expiry, bad signatures and malformed input into EAuthException, while DecryptToken
 * returns an empty string on any failure. ValidateToken ties this to the current request by
 * reading the token from a header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JWT;
using JWT.Serializers;
using BribeVik.Framework.Authorization;
using Newtonsoft.Json;
using JWT.Algorithms;
using JWT.Exceptions;
using BribeVik.Framework.Json;
using BribeVik.Framework.Extensions;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using Microsoft.AspNetCore.Http;

namespace BribeVik.Framework.Authorization.Jwt
{
    /// <summary>
    /// Jwt帮助类
    /// </summary>
    public static class JwtHelper
    {
        private static readonly IJsonSerializer Serializer = new JsonNetSerializer();
        private static readonly IJwtEncoder Encoder = new JwtEncoder(
            new HMACSHA256Algorithm(), Serializer, new JwtBase64UrlEncoder());

        /// <summary>
        /// Decode is called with verification on, so the signature is checked against the resolved
        /// key before any payload is returned.
        /// </summary>
        private static readonly IJwtDecoder Decoder = new JwtDecoder(
            Serializer, new JwtValidator(Serializer, new UtcDateTimeProvider()),
            new JwtBase64UrlEncoder(), new HMACSHA256Algorithm());

        // 签发端与校验端必须用同一份密钥。默认读取配置中的 JwtKey；
        // 调用方传 key 可绕过配置；配置为空或仍是占位值时不签发也不校验
        private const string PlaceholderKey = "YOUR_JWT_KEY";

        /// <summary>
        /// An explicit key is used as given, even the placeholder value; only the configured key is
        /// checked, and its InvalidOperationException passes through the GetToken methods unchanged
        /// while DecryptToken turns it into an empty string.
        /// </summary>
        private static string ResolveKey(string key)
        {
            if (!string.IsNullOrEmpty(key))
                return key;
            var configured = Config.EAppSetting.Authorization.JwtKey;
            if (string.IsNullOrEmpty(configured) || configured == PlaceholderKey)
                throw new InvalidOperationException("未配置 JwtKey，无法签发或校验登录凭证。");
            return configured;
        }

        /// <summary>
        /// 生成Token令牌
        /// </summary>
        /// <param name="payload">数据体</param>
        /// <param name="timeoutHours">过期时间,单位为小时</param>
        /// <param name="key">密钥；不传时读配置的 JwtKey（签发/校验须一致）</param>
        /// <returns></returns>
        public static string GeneratedToken(Dictionary<string, object> payload, int timeoutHours = 24, string key = null)
        {
            // Writes into the caller's dictionary, overwriting any existing TimeOut, so the passed
            // dictionary keeps the entry after the call.
            payload["TimeOut"] = System.DateTime.Now.AddHours(timeoutHours);
            return Encoder.Encode(payload, ResolveKey(key));
        }

        /// <summary>
        /// 生成Token令牌
        /// </summary>
        /// <param name="obj">登录用户基本数据</param>
        /// <param name="timeoutHours">过期时间,单位为小时</param>
        /// <param name="key">密钥；不传时读配置的 JwtKey（签发/校验须一致）</param>
        /// <returns></returns>
        public static string GeneratedToken<T>(T obj, int timeoutHours = 24, string key = null) where T : ETokenInfo
        {
            // Reads the public properties of T, not of obj's runtime type; for ETokenInfo that
            // gives User and TimeOut, and TimeOut is then replaced, e.g. 24 hours from now.
            var payload = typeof(T).GetProperties().ToDictionary(p => p.Name, p => p.GetValue(obj));
            payload["TimeOut"] = System.DateTime.Now.AddHours(timeoutHours);
            return Encoder.Encode(payload, ResolveKey(key));
        }

        /// <summary>
        /// 获取Token中的数据（已过期时抛出异常，返回的数据不含 TimeOut）
        /// </summary>
        /// <param name="jwtstr">Token值</param>
        /// <param name="key">密钥；不传时读配置的 JwtKey</param>
        /// <returns></returns>
        public static Dictionary<string, object> GetToken(string jwtstr, string key = null)
        {
            try
            {
                // With Newtonsoft's default date parsing an ISO date string comes back as
                // DateTime, which the check below relies on; a TimeOut in any other form skips the
                // expiry test.
                var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(Decoder.Decode(jwtstr, ResolveKey(key), true));
                if (payload != null && payload.TryGetValue("TimeOut", out var timeOut) && timeOut is DateTime expires)
                {
                    if (expires < DateTime.Now)
                        throw new EAuthException("登录已过期，请重新登录");
                }
                // TimeOut is removed whether or not it was checked.
                payload?.Remove("TimeOut");
                return payload;
            }
            catch (EAuthException)
            {
                // Rethrown as is, so the expiry message is not replaced by the generic branches
                // below.
                throw;
            }
            catch (TokenExpiredException tokenEx)
            {
                throw new EAuthException("登录已过期，请重新登录");
            }
            catch (Exception ex) when (ex is SignatureVerificationException || ex is FormatException || ex is ArgumentException || ex is JsonException)
            {
                // 签名不符，或请求头里的串不是合法的 Token
                throw new EAuthException("无效的登录凭证");
            }
        }

        /// <summary>
        /// 解密JwtToken令牌值
        /// </summary>
        public static string DecryptToken<T>(string jwtstr, string key = null) where T : ETokenInfo
        {
            try
            {
                // No expiry check happens here, and any failure, including a missing configured
                // key, returns an empty string.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Decoder.Decode(jwtstr, ResolveKey(key), true)).ToJsonString(false);
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 解密Token
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jwtstr"></param>
        /// <param name="key">密钥；不传时读配置的 JwtKey</param>
        /// <returns></returns>
        public static T GetToken<T>(string jwtstr, string key = null) where T : ETokenInfo
        {
            try
            {
               var token = JsonConvert.DeserializeObject<T>(Decoder.Decode(jwtstr, ResolveKey(key), true));
                // A null token or null TimeOut makes the lifted comparison false, so the value is
                // returned without an expiry error; ValidateToken handles the null token.
                if (token?.TimeOut < DateTime.Now)
                    throw new EAuthException("登录已过期，请重新登录");
                return token;
            }
            catch (EAuthException)
            {
                throw;
            }
            catch (TokenExpiredException tokenEx)
            {
                throw new EAuthException("登录已过期，请重新登录");
            }
            catch (Exception ex) when (ex is SignatureVerificationException || ex is FormatException || ex is ArgumentException || ex is JsonException)
            {
                // 签名不符，或请求头里的串不是合法的 Token
                throw new EAuthException("无效的登录凭证");
            }
        }

        /// <summary>
        /// 校验当前请求头中的登录凭证，并返回解码后的用户信息；
        /// 失败时统一抛出 EAuthException
        /// </summary>
        /// <typeparam name="T">用户信息类型</typeparam>
        /// <param name="key">请求头键名；不传时使用配置的 AuthName</param>
        public static T ValidateToken<T>(string key = null) where T : ETokenInfo
        {
            // Without an active request the accessor yields null, reported as an auth failure
            // instead of a null reference.
            var httpContext = Instance<IHttpContextAccessor>.Value.HttpContext;
            if (httpContext == null)
                throw new EAuthException("无请求上下文，无法验证登录");
            // Here key names the request header, not the signing key; decoding below always uses
            // the configured key.
            var name = key ?? EAppSetting.Authorization_AuthName;
            var token = httpContext.Request.Headers[name].ToString();
            if (string.IsNullOrEmpty(token))
                throw new EAuthException("登录已过期，请重新登录");
            // Expired, invalid and null results all end as EAuthException, while a missing JwtKey
            // configuration still surfaces as InvalidOperationException.
            var user = GetToken<T>(token);
            if (user == null)
                throw new EAuthException("登录已过期，请重新登录");
            return user;
        }
    }
}
