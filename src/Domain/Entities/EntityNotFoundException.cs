using System;

namespace BribeVik.Framework.Domain.Entities
{
    /// <summary>
    /// 实体未找到时引发此异常
    /// </summary>
    public class EntityNotFoundException : Exception
    {
        /// <inheritdoc />
        public EntityNotFoundException()
        {
        }

        /// <inheritdoc />
        public EntityNotFoundException(string message):base(message)
        {
        }
    }
}
