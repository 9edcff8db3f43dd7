using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BribeVik.Framework.Json
{
    /// <summary>
    /// JSON 扩展
    /// </summary>
    public static class JsonExtensions
    {
        /// <summary>
        /// 把对象序列化为 JSON 文本。
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="camelCase">属性名是否转为 camelCase</param>
        public static string ToJsonString(this object obj, bool camelCase)
        {
            var settings = new JsonSerializerSettings();
            if (camelCase)
            {
                settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            }

            return JsonConvert.SerializeObject(obj, settings);
        }
    }
}
