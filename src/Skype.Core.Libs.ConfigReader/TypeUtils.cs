/*
 * Reflection helpers that let ConfigurationValueParser work with types known only at run time.
 * They build typed List<T> and Dictionary<K,V> from object sequences by calling generic methods
 * through MakeGenericMethod. They also classify a type as a supported scalar or as an
 * implementation of an open generic interface such as IList<>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Skype.Azure.ConfigReader
{
    internal static class TypeUtils
    {
        public static object ToList(object collection, Type valueType)
        {
            // Cast<T> followed by ToList<T> turns a sequence of boxed objects into a List<T>. Cast
            // throws InvalidCastException when an element is not a T.
            var toCastMethod = GetToCastMethod(valueType);
            var collectionOfKnownType = toCastMethod.Invoke(null, new[] { collection });
            var listMethod = GetToListMethod(valueType);
            return listMethod.Invoke(null, new[] { collectionOfKnownType });
        }

        private static MethodInfo GetToListMethod(Type valueType)
        {
            // Looking the method up by name relies on Enumerable having exactly one method called
            // ToList; otherwise GetMethod throws AmbiguousMatchException.
            return typeof(Enumerable)
                .GetMethod("ToList", BindingFlags.Public | BindingFlags.Static)
                .MakeGenericMethod(valueType);
        }

        public static object ToDictionary(object collection, Type keyType, Type valueType)
        {
            var dictionaryMethod = GetToDictionaryMethod(keyType, valueType);
            return dictionaryMethod.Invoke(null, new[] { collection });
        }

        /// <summary>
        /// Unboxes each key and value. A duplicate key makes Enumerable.ToDictionary throw
        /// ArgumentException.
        /// </summary>
        private static object ToDictionary<TKey, TValue>(IEnumerable<Tuple<object, object>> collection)
        {
            return collection.ToDictionary(a => (TKey)a.Item1, a => (TValue)a.Item2);
        }

        private static MethodInfo GetToDictionaryMethod(Type keyType, Type valueType)
        {
            // NonPublic excludes the public three-argument ToDictionary, so the name resolves to
            // the private generic overload.
            return typeof(TypeUtils)
                .GetMethod(nameof(TypeUtils.ToDictionary), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(keyType, valueType);
        }

        private static MethodInfo GetToCastMethod(Type typeToCast)
        {
            return typeof(Enumerable)
                .GetMethod("Cast", BindingFlags.Public | BindingFlags.Static)
                .MakeGenericMethod(typeToCast);
        }

        public static bool CheckTypeIsGeneric(Type typeToCheck, Type baseType)
        {
            // Requires a closed constructed type. IList<int> and List<string> qualify, while
            // IList<> itself and a non-generic class deriving from List<int> do not.
            return typeToCheck.IsGenericType
                   && !typeToCheck.IsGenericTypeDefinition
                   && IsAssignableFromOpenGeneric(baseType, typeToCheck.GetGenericTypeDefinition());
        }

        public static bool IsValidPrimitiveType(Type type)
        {
            return (type == typeof(string) ||
                    type == typeof(short) ||
                    type == typeof(ushort) ||
                    type == typeof(int) ||
                    type == typeof(uint) ||
                    type == typeof(long) ||
                    type == typeof(ulong) ||
                    type == typeof(float) ||
                    type == typeof(double) ||
                    type == typeof(bool) ||
                    type.IsEnum ||
                    type == typeof(TimeSpan) ||
                    type == typeof(DateTime) ||
                    type == typeof(Uri));
        }

        /// <summary>
        /// Compares generic definitions recursively across the base-class chain and every
        /// interface. Example: List&lt;&gt; checked against IList&lt;&gt; fails on itself, then
        /// matches through its interface IList&lt;T&gt;.
        /// </summary>
        public static bool IsAssignableFromOpenGeneric(Type baseType, Type typeToCheck)
        {
            // The recursion stops at object or past the root of the chain.
            if (typeToCheck == null || typeToCheck == typeof(object)) return false;

            if (typeToCheck.IsGenericType && typeToCheck.GetGenericTypeDefinition() == baseType) return true;
            else
            {
                return IsAssignableFromOpenGeneric(baseType, typeToCheck.BaseType) ||
                       typeToCheck.GetInterfaces().Any(interfaceType => IsAssignableFromOpenGeneric(baseType, interfaceType));
            }
        }
    }
}
