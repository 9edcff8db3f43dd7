using Castle.DynamicProxy;
using BribeVik.Framework.Authorization.Jwt;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System;
using System.Runtime.Serialization;

namespace BribeVik.Framework.Authorization
{
    /// <summary>
    /// 授权异常，未知的用户异常时抛出
    /// </summary>
    public class EAuthException : EBizException
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EAuthException(string message) : base(message) { }

        /// <summary>
        /// 构造函数
        /// </summary>
        public EAuthException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// 构造函数
        /// </summary>
        public EAuthException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
