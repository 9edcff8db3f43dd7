using System.Runtime.Serialization;

namespace BribeVik.Framework
{
    /// <summary>
    /// 框架异常基类
    /// </summary>
    public class EException : Exception
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EException(string message) : base(message) { }

        /// <summary>
        /// 构造函数
        /// </summary>
        public EException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// 构造函数
        /// </summary>
#pragma warning disable SYSLIB0051
        public EException(SerializationInfo info, StreamingContext context) : base(info, context) { }
#pragma warning restore SYSLIB0051
    }
}
