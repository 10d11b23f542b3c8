/*
 * Serializes a generic entity reference as one "entity" value typed by its first generic argument,
 * and restores it by writing that value back through the public Entity property. Both directions
 * first reject any type that IsEntityRef refuses, and every member is reached by reflection on
 * info.ObjectType.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    public class EntityRefSerializationSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            EnsureEntityRef(info);

            object value = null;
            var entityType = info.ObjectType.GetGenericArguments().First();
            // Entity is read only when HasLoadedOrAssignedValue is true; otherwise null is stored
            // under "entity".
            if (HasLoadedOrAssignedValue(obj, info.ObjectType))
            {
                value = GetEntity(obj, info.ObjectType);
            }

            // Passing entityType records the value with the entity's own type instead of object.
            info.AddValue("entity", value, entityType);
        }

        static object GetEntity(object @object, Type objectType)
        {
            return objectType
                .GetProperty("Entity", BindingFlags.Instance | BindingFlags.Public)
                .GetValue(@object, null);
        }

        static bool HasLoadedOrAssignedValue(object @object, Type objectType)
        {
            return (bool)objectType
                .GetProperty("HasLoadedOrAssignedValue", BindingFlags.Instance | BindingFlags.Public)
                .GetValue(@object, null);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            EnsureEntityRef(info);

            var entityType = info.ObjectType.GetGenericArguments().First();
            var entity = info.GetValue("entity", entityType);
            // A stored null leaves obj untouched, so a reference saved as unloaded comes back
            // unassigned; obj is returned either way.
            if (entity != null)
            {
                info.ObjectType
                    .GetProperty("Entity", BindingFlags.Instance | BindingFlags.Public)
                    .SetValue(obj, entity, null);
            }

            return obj;
        }

        static void EnsureEntityRef(SerializationInfo info)
        {
            if (!info.ObjectType.IsEntityRef())
            {
                throw new ArgumentException(info.ObjectType + " is not an EntityRef<>.", nameof(info));
            }
        }
    }
}
