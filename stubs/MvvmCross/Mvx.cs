// Stand-in for MvvmCross 3's IoC container (Cirrious.CrossCore.Mvx), which NuGet does not serve
// here: singletons by interface, and construction of a type from its constructor's services.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cirrious.CrossCore
{
    public static class Mvx
    {
        private static readonly Dictionary<Type, object> singletons = new Dictionary<Type, object>();

        public static void RegisterSingleton<T>(T instance)
        {
            lock (singletons)
            {
                singletons[typeof(T)] = instance;
            }
        }

        public static bool TryResolve<T>(out T instance)
        {
            object value;
            lock (singletons)
            {
                singletons.TryGetValue(typeof(T), out value);
            }
            instance = (T)value;
            return value != null;
        }

        public static T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public static object Resolve(Type type)
        {
            lock (singletons)
            {
                object value;
                if (!singletons.TryGetValue(type, out value))
                {
                    throw new InvalidOperationException("Nothing is registered for " + type.FullName);
                }
                return value;
            }
        }

        /// <summary>
        /// Builds a type with its public constructor, resolving each parameter.
        /// </summary>
        public static object IocConstruct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }
}
