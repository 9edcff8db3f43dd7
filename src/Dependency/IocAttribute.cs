using System;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// Decorator attribute to change ioc name aop intercept
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class IocAttribute : Attribute
{
    /// <summary>
    /// 名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// AllowMultiple lets one class carry several names. The name is stored unchecked, null
    /// included.
    /// </summary>
    public IocAttribute(string iocName)
    {
        Name = iocName;
    }
}
