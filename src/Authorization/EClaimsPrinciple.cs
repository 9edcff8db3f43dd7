/*
 * Static helpers over the HTTP request that is current when they are called; each reaches it
 * through IHttpContextAccessor resolved from Instance<>, so none of them works outside a request.
 * The signed-in user is decoded by JwtHelper from the header named by
 * EAppSetting.Authorization_AuthName on every read. RefreshToken writes into that same header, so
 * later reads in the same request see the new token. The other public members describe the client:
 * remote address, browser and OS parsed from User-Agent with UAParser, screen size from custom
 * headers, and a reverse-DNS host name.
 */
using System.Security.Claims;
using Castle.Core;
using BribeVik.Framework.Authorization.Jwt;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Net;
using Microsoft.Extensions.Primitives;
using System.Text.RegularExpressions;

namespace BribeVik.Framework.Authorization
{
    /// <summary>
    /// 客户端声明主体
    /// </summary>
    public static class EClaimsPrinciple 
    {
        /// <summary>
        /// 当前登录的用户
        /// 未登录则是空
        /// </summary>
        public static ETokenInfo User
        {
            get
            {
                // Never yields null: the token is decoded again on each access, and a missing,
                // invalid or expired token throws EAuthException instead.
                return GetTokenInfo<ETokenInfo>();
            }
        }

        /// <summary>
        /// 刷新当前token
        /// </summary>
        public static void RefreshToken(string token)
        {
            // Only the incoming request's header changes, not the response, so the new token
            // affects later reads of User within this request.
            string key = EAppSetting.Authorization_AuthName;
            HttpContext.Request.Headers[key] = token;
        }

        /// <summary>
        /// 获取当前用户的token值
        /// </summary>
        private static T GetTokenInfo<T>() where T : ETokenInfo
        {
            try
            {
                var tokenHeaders = Instance<IHttpContextAccessor>.Value.HttpContext.Request.Headers;
                var key = EAppSetting.Authorization_AuthName;
                // Headers[key] gives StringValues; an absent header converts to an empty string
                // and fails the check below.
                var jwtstr = tokenHeaders[key];
                if (string.IsNullOrEmpty(jwtstr))
                    throw new EAuthException("登录已过期");
                var userinfo = JwtHelper.GetToken<T>(jwtstr);
                // TimeOut is nullable and a null TimeOut makes this comparison false, so such a
                // token passes.
                if (userinfo.TimeOut < System.DateTime.Now)
                    throw new EAuthException("登录已过期");
                return userinfo;
            }
            catch (Exception ex)
            {
                // Every failure above, including both expiry throws, is replaced by one
                // EAuthException with a fixed message, and the original exception is not attached.
                throw new EAuthException("没有权限访问");
            }
        }

        /// <summary>
        /// HttpContext的包装器
        /// </summary>
        public static HttpContext HttpContext
        {
            get
            {
                // IHttpContextAccessor yields null when no request is active, and the members that
                // dereference this property then throw NullReferenceException.
                return Instance<IHttpContextAccessor>.Value.HttpContext;
            }
        }

        /// <summary>
        /// 获取IP地址 
        /// </summary>       
        /// <returns>客户端IP地址</returns>
        public static string GetRemoteIpAddress()
        {
            // The address must be non-null, because the next line reads its properties without a
            // check.
            var address = HttpContext.Connection.RemoteIpAddress;
            // 只有内嵌 IPv4 的地址（及回环地址）才转成 IPv4，原生 IPv6 地址按原样返回
            string remoteip = address.IsIPv4MappedToIPv6 || IPAddress.IsLoopback(address) ? address.MapToIPv4().ToString() : string.Empty;
            if (string.IsNullOrEmpty(remoteip))
            {
                remoteip = HttpContext.Connection.RemoteIpAddress.ToString();
            }
            if (remoteip == "0.0.0.1")
            {
                remoteip = "192.168.0.1";
            }

            return remoteip;
        }

        /// <summary>
        /// 获取浏览器信息
        /// </summary>
        public static string GetBrowser()
        {
            //获取用户代理的部分（包含了浏览器、操作系统等信息）  
            string UserAgent = HttpContext.Request.Headers["User-Agent"].ToString();

            // 获取UserAgent中关于浏览器信息的部分  
            UAParser.ClientInfo client = UAParser.Parser.GetDefault().Parse(UserAgent);
            // Any part may be null or empty; the steps below skip those, but a missing major
            // leaves Unknown in front, so minor 5 alone gives Unknown.5.
            string? browser = client.UA.Family;
            string? browserMajor = client.UA.Major;
            string? browserMinor = client.UA.Minor;
            string? browserPatch = client.UA.Patch;

            string Browser = browser ?? "Unknown";
            string BrowserVersion = "Unknown";
            if (!string.IsNullOrEmpty(browserMajor))
            {
                BrowserVersion = browserMajor;
            }
            if (!string.IsNullOrEmpty(browserMinor))
            {
                BrowserVersion = BrowserVersion + "." + browserMinor;
            }
            if (!string.IsNullOrEmpty(browserPatch))
            {
                BrowserVersion = BrowserVersion + "." + browserPatch;
            }

            // Example: family Firefox, major 121, minor 0, no patch returns Firefox 121.0; with no
            // version parts it returns Firefox Unknown.
            return Browser + " " + BrowserVersion;
        }
        /// <summary>
        /// 判断浏览器分辨率
        /// </summary>
        /// <returns></returns>
        public static string GetResolution()
        {
            string resolution = string.Empty;
            IHeaderDictionary headers = Instance<IHttpContextAccessor>.Value.HttpContext.Request.Headers;
            // Both headers must be present or the result is empty, unlike GetSreenRate, which
            // always returns text containing the star.
            if (headers.ContainsKey("Screen-Resolution-Width") && headers.ContainsKey("Screen-Resolution-Height"))
            {
                var width = headers["Screen-Resolution-Width"].FirstOrDefault<string>();
                var height = headers["Screen-Resolution-Height"].FirstOrDefault<string>();

                // Only the first value of each header is used: 1920 and 1080 give 1920*1080.
                resolution = width.ToString() + "*" + height.ToString();
            }
            return resolution;
        }

        /// <summary>
        /// 获取系统信息
        /// </summary>
        public static string GetSystem()
        {
            //获取用户代理的部分（包含了浏览器、操作系统等信息）  
            string UserAgent = HttpContext.Request.Headers["User-Agent"].ToString();

            // 获取UserAgent中关于操作系统信息的部分  
            UAParser.ClientInfo client = UAParser.Parser.GetDefault().Parse(UserAgent);

            // Version parts are joined with dots. Windows with Major 10 gives "Windows 10", and
            // Mac OS X 10/15/7 gives "Mac OS X 10.15.7".
            string Os = "Unknown";

            // Each part is tested on its own: an empty Family leaves Unknown with versions
            // appended directly, such as Unknown10, and a family without versions keeps its
            // trailing space.
            if (!string.IsNullOrEmpty(client.OS.Family))
            {
                Os = client.OS.Family + " ";
            }
            if (!string.IsNullOrEmpty(client.OS.Major))
            {
                Os += client.OS.Major;
            }
            if (!string.IsNullOrEmpty(client.OS.Minor))
            {
                Os += "." + client.OS.Minor;
            }
            if (!string.IsNullOrEmpty(client.OS.Patch))
            {
                Os += "." + client.OS.Patch;
            }

            return Os;
        }
        /// <summary>
        /// 获取系统信息2
        /// </summary>
        /// <param name="userAgent"></param>
        /// <returns></returns>
        private static string GetOperatingSystemInfo(string userAgent)
        {
            // Ordinal, case-sensitive substring tests run top to bottom and the first hit wins, so
            // text containing both Linux and Android yields Linux.
            if (userAgent.Contains("Windows"))
                return "Windows";
            if (userAgent.Contains("Mac"))
                return "Mac";
            if (userAgent.Contains("Linux"))
                return "Linux";
            if (userAgent.Contains("iPhone"))
                return "iOS";
            if (userAgent.Contains("Android"))
                return "Android";

            return "Unknown";
        }
        /// <summary>
        /// 获取操作系统信息
        /// </summary>
        /// <param name="userAgent"></param>
        /// <returns></returns>
        private static string ParseUserAgentForOS(string userAgent)
        {
            // Case-insensitive; the version group accepts digits, dots and underscores, so Mac OS
            // X 10_15_7 comes back with its underscores kept.
            var pattern = @"(?i)(Windows NT|Windows Phone|Mac OS X|Linux|iPhone OS|Android) ([\d_.]+)";
            var match = Regex.Match(userAgent, pattern);

            if (match.Success)
            {
                // Regex.Match takes the leftmost match in the string, not the first name in the
                // alternation.
                return $"{match.Groups[1].Value} {match.Groups[2].Value}";
            }

            return "Unknown";
        }
        /// <summary>
        /// 获取浏览器版本
        /// </summary>
        /// <param name="userAgent"></param>
        /// <returns></returns>
        private static string GetBrowserVersion(string userAgent)
        {
            // The version keeps the major number and at most one dotted part, so
            // Chrome/120.0.6099.71 yields 120.0.
            var match = Regex.Match(userAgent, @"(?<browser>Firefox|Chrome|Opera|IE|Edge)\/(?<version>\d+(\.\d+)?)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups["version"].Value;
            }
            return "Unknown";
        }
        /// <summary>
        /// 获取浏览器名字
        /// </summary>
        /// <param name="userAgent"></param>
        /// <returns></returns>
        private static string GetBrowserName(string userAgent)
        {
            string browser = "Unknown";
            string version = "Unknown";
            // Splitting on spaces keeps product tokens such as Firefox/121.0 whole, which the
            // slash splits below rely on.
            var items = userAgent.Split(' ');
            foreach (var item in items)
            {
                if (item.StartsWith("MSIE") || item.StartsWith("Trident"))
                {
                    browser = "Internet Explorer";
                    // Text after the first semicolon is cut, then the MSIE prefix is removed.
                    version = item.Split(';')[0].Replace("MSIE", "").Trim();
                }
                else if (item.StartsWith("Firefox"))
                {
                    browser = "Firefox";
                    version = item.Split('/')[1];
                }
                else if (item.StartsWith("Chrome"))
                {
                    browser = "Chrome";
                    version = item.Split('/')[1];
                }
                else if (item.StartsWith("Edg"))
                {
                    browser = "Edg";
                    version = item.Split('/')[1];
                }
                // The loop stops at the first recognised token, so token order decides: a Chrome
                // token before an Edg token reports the Chrome version.
                if (browser != "Unknown")
                {
                    break;
                }
            }
            // Only the version is returned; browser only ends the loop, and Unknown comes back
            // when no token matches.
            return version;
        }

        /// <summary>
        /// 获取客户端名字
        /// </summary>
        /// <returns></returns>
        public static string GetHostName()
        {
            string hostName = "";

            IHttpConnectionFeature connection = HttpContext.Features.Get<IHttpConnectionFeature>();
            if (connection?.RemoteIpAddress != null)
            {
                // 按客户端地址反查其名字；反查不到时返回空
                try
                {
                    // Dns.GetHostEntry is synchronous, so the request waits for the lookup; only
                    // SocketException is caught, others propagate.
                    hostName = System.Net.Dns.GetHostEntry(connection.RemoteIpAddress).HostName;
                }
                catch (System.Net.Sockets.SocketException)
                {
                }
            }
            return hostName;
        }

        /// <summary>
        /// 获取屏幕分辨率
        /// </summary>

        public static string GetSreenRate()
        {
            // 获取屏幕分辨率的宽  
            string strScreenWidth = HttpContext.Request.Headers["Screen-Resolution-Width"].ToString();
            // ToString on an absent header yields the empty string, which triggers the second
            // spelling.
            if (strScreenWidth == string.Empty)
            {
                strScreenWidth = HttpContext.Request.Headers["screen-resolution-width"].ToString();
            }
            // 获取屏幕分辨率的高  
            string strScreenHeight = HttpContext.Request.Headers["Screen-resolution-Height"].ToString();
            if (strScreenHeight == string.Empty)
            {
                strScreenHeight = HttpContext.Request.Headers["screen-resolution-height"].ToString();
            }

            // Missing parts stay empty: only a width of 1920 gives 1920*, and no headers gives a
            // lone star.
            return strScreenWidth + "*" + strScreenHeight;
        }
    }
}
