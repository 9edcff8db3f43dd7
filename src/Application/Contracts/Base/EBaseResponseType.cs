namespace BribeVik.Framework.Application.Contracts.Base
{
    /// <summary>
    /// 响应契约基类
    /// </summary>
    public class EBaseResponseType
    {
        /// <summary>成功返回码</summary>
        public const string SuccessCode = "200";

        /// <summary>返回码</summary>
        public string ReturnCode { get; set; }

        /// <summary>返回信息</summary>
        public string ReturnMsg { get; set; }

        /// <summary>返回码为 <see cref="SuccessCode"/> 时为成功</summary>
        public bool IsSuccess => ReturnCode == SuccessCode;
    }
}
