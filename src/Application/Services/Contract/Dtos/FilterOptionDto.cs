/*
 * Groups filter conditions under one joining type; Condition starts empty, so adding conditions
 * needs no null check.
 */
namespace BribeVik.Framework.Application.Services.Contract.Dtos
{
    [Serializable]
    public class FilterOptionDto
    {
        /// <summary>
        /// 映射表达式类型（"or" | "and"）
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 映射表达式条件值集合
        /// </summary>
        public List<FilterConditionDto> Condition { get; set; } = new List<FilterConditionDto>();
    }
}
