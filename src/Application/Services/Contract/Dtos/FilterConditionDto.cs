namespace BribeVik.Framework.Application.Services.Contract.Dtos
{
    /// <summary>
    /// All fields are strings. Value stays text, and Category names its field type.
    /// </summary>
    [Serializable]
    public class FilterConditionDto
    {
        /// <summary>
        ///字段名称
        /// </summary>
        public string Field { get; set; }
        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// 字段类型
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// 查询对比
        /// </summary>
        public string operatorType { get; set; }
    }

}
