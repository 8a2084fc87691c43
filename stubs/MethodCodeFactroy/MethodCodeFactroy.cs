// Stand-in for the vendor's method-code component: gives each method of a type a two-digit code
// for error IDs, computed from the type's own declared methods (ordered by name, then signature).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace jp.co.caltetix.ome.component.utility
{
    public class MethodCodeFactroy
    {
        private static readonly Dictionary<Type, MethodCodeFactroy> instances = new Dictionary<Type, MethodCodeFactroy>();

        private readonly List<string> signatures;

        private MethodCodeFactroy(Type type)
        {
            signatures = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Select(m => Signature(m.Name, m.GetParameters().Select(p => p.ParameterType).ToArray()))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
        }

        public static MethodCodeFactroy GetInstance(Type type)
        {
            lock (instances)
            {
                MethodCodeFactroy factory;
                if (!instances.TryGetValue(type, out factory))
                {
                    factory = new MethodCodeFactroy(type);
                    instances[type] = factory;
                }
                return factory;
            }
        }

        /// <summary>
        /// The 1-based position of the method among the type's methods, as two digits; "00" when the
        /// type declares no such method.
        /// </summary>
        public string GetCode(string methodName, Type[] parameterTypes)
        {
            int index = signatures.IndexOf(Signature(methodName, parameterTypes ?? Type.EmptyTypes));
            return string.Format("{0:D2}", (index + 1) % 100);
        }

        private static string Signature(string name, Type[] types)
        {
            return name + "(" + string.Join(",", types.Select(t => t.FullName)) + ")";
        }
    }
}
