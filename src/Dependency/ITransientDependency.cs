namespace BribeVik.Framework.Dependency;

/// <summary>
/// 标记接口：实现它的公共类按约定注册为瞬态组件。
/// </summary>
public interface ITransientDependency
{
}
