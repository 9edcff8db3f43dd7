namespace BribeVik.Framework.Reflection
{
    /// <summary>
    /// 反射帮助类
    /// </summary>
    public static class ReflectionHelper
    {
        /// <summary>
        /// 类型本身、其基类或其接口是否为开放泛型 <paramref name="genericType"/> 的构造类型。
        /// </summary>
        public static bool IsAssignableToGenericType(Type givenType, Type genericType)
        {
            for (var type = givenType; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == genericType)
                {
                    return true;
                }
            }

            return givenType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericType);
        }

        /// <summary>
        /// 按以点分隔的属性路径（如 "User.Name"）逐级取值。
        /// </summary>
        public static object GetValueByPath(object obj, Type objectType, string propertyPath)
        {
            var value = obj;
            var type = objectType;
            foreach (var name in propertyPath.Split('.'))
            {
                var property = type.GetProperty(name);
                value = property.GetValue(value);
                type = property.PropertyType;
            }

            return value;
        }
    }
}
