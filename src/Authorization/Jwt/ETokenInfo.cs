using System;
using BribeVik.Framework.Extensions;

namespace BribeVik.Framework.Authorization.Jwt
{
    /// <summary>
    /// 用户
    /// </summary>
    [Serializable]
    public class ETokenInfo
    {
        /// <summary>
        /// 用户数据
        /// </summary>
        public EUser User { get; set; }

        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime? TimeOut { get; set; } = null!;
    }

    /// <summary>
    /// 用户
    /// </summary>
    [Serializable]
    public class EUser
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public Guid UserID { get; set; }

        /// <summary>
        /// 账户
        /// </summary>
        public string Account { get; set; } = null!;
         
        /// <summary>
        /// 用户姓名
        /// </summary>
        public string UserName { get; set; } = null!;

        /// <summary>
        /// 手机号
        /// </summary>
        public string Tel { get; set; } = null!;

        /// <summary>
        /// 组织ID
        /// </summary>
        public Guid OrganizationID { get; set; } = Guid.Empty;

        /// <summary>
        /// 组织名字
        /// </summary>
        public string OrganizationName { get; set; } = null!;

        /// <summary>
        /// 是否是管理员
        /// </summary>
        public bool IsAdmin { get; set; }
    }
}
