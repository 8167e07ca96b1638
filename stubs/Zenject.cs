// Stand-in for Zenject (dependency injection): the [Inject] mark and factories bound to a method.
using System;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
    public class InjectAttribute : Attribute
    {
    }

    public class Factory<T>
    {
        private Func<T> _method;

        public Factory<T> FromMethod(Func<T> method)
        {
            _method = method;
            return this;
        }

        public T Create() => _method();
    }
}
