namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    using System;

    public static class TypeExtensions
    {
        public static bool IsGeneric(this Type type, Type genericType)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == genericType;
        }
    }
}
