/*
 * Adds Type extension methods that test whether a type is built from a given open generic
 * definition, used here for the LINQ to SQL EntitySet<T> and EntityRef<T> types.
 */
namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    using System;
    using System.Data.Linq;

    public static class TypeExtensions
    {
        /// <summary>
        /// typeof(EntitySet&lt;Order&gt;).IsGeneric(typeof(EntitySet&lt;&gt;)) is true, but
        /// non-generic types and types derived from a match are false.
        /// </summary>
        public static bool IsGeneric(this Type type, Type genericType)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == genericType;
        }

        public static bool IsEntitySet(this Type type)
        {
            return type.IsGeneric(typeof(EntitySet<>));
        }

        public static bool IsEntityRef(this Type type)
        {
            return type.IsGeneric(typeof(EntityRef<>));
        }
    }
}
