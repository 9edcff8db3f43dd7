namespace BribeVik.Framework
{
    /// <summary>
    /// 参数校验
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// 值为 null 时抛出 <see cref="ArgumentNullException"/>，否则原样返回。
        /// </summary>
        public static T NotNull<T>(T value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            return value;
        }
    }
}
