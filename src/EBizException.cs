using System.Runtime.Serialization;

namespace BribeVik.Framework
{
    /// <summary>
    /// 业务异常：可预期的业务校验失败
    /// </summary>
    public class EBizException : EException
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EBizException(string message) : base(message) { }

        /// <summary>
        /// 构造函数
        /// </summary>
        public EBizException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// 构造函数
        /// </summary>
        public EBizException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
