/*
 * Wraps an object taken from the IoC container so that disposing the wrapper returns the object
 * through IIocResolver.Release. The non-generic class is the same wrapper with the type fixed to
 * object.
 */
using System;

namespace BribeVik.Framework.Dependency
{
    /// <summary>
    /// 传递的 IDisposableDependencyObject 对象的包装
    /// </summary>
    internal class DisposableDependencyObjectWrapper : DisposableDependencyObjectWrapper<object>,
        IDisposableDependencyObjectWrapper
    {
        public DisposableDependencyObjectWrapper(IIocResolver iocResolver, object obj) : base(iocResolver, obj)
        {
        }
    }

    /// <summary>
    /// 传递的 IDisposableDependencyObject 对象的包装
    /// </summary>
    /// <typeparam name="T">被包装对象类型</typeparam>
    internal class DisposableDependencyObjectWrapper<T> : IDisposableDependencyObjectWrapper<T>
    {
        private readonly IIocResolver _iocResolver;

        /// <summary>
        /// 正在被包装的对象
        /// </summary>
        public T Object { get; private set; }

        public DisposableDependencyObjectWrapper(IIocResolver iocResolver, T obj)
        {
            _iocResolver = iocResolver;
            Object = obj;
        }

        public void Dispose()
        {
            // Releases the object through the resolver captured at construction instead of
            // disposing it directly, so the container decides how its lifetime ends.
            _iocResolver.Release(Object);
        }
    }
}
