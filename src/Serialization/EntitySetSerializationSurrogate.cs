/*
 * Serializes a generic entity set as its non-null items plus its private isLoaded and isModified
 * flags, and rebuilds it by adding the items through IList and then restoring both flags. Items
 * are copied only when the set reports loaded or assigned values and its private entities
 * collection has a Count above zero; otherwise an empty array is written. Every member is reached
 * by reflection on info.ObjectType, after EnsureEntitySet rejects other types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    public class EntitySetSerializationSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            EnsureEntitySet(info);

            // An empty array rather than null means the "items" entry is always present for
            // SetObjectData to iterate.
            object[] items = new object[0];
            if (HasLoadedOrAssignedValues(obj, info.ObjectType)
                && ShouldSerializeEntitySet(obj, info.ObjectType))
            {
                items = GetItemsFromEntitySet(obj, info.ObjectType);
            }

            info.AddValue("isLoaded", GetPrivateFieldValue<bool>(obj, info.ObjectType, "isLoaded"));
            info.AddValue("isModified", GetPrivateFieldValue<bool>(obj, info.ObjectType, "isModified"));
            // Mono's NetDataContractSerializer reads back only an array typed by its items.
            var typedItems = Array.CreateInstance(info.ObjectType.GetGenericArguments().First(), items.Length);
            // For example, loaded items a, null and b give a two-element array of the set's item
            // type holding a and b.
            items.CopyTo(typedItems, 0);
            info.AddValue("items", typedItems, typedItems.GetType());
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            EnsureEntitySet(info);

            var entityList = (IList)obj;

            // The array written as the item type is read back as object[] and each element added
            // in order.
            var values = (object[])info.GetValue("items", typeof(object[]));
            foreach (var value in values)
            {
                entityList.Add(value);
            }

            // The flags are written after the Add calls, so whatever those calls left in them is
            // replaced by the saved values.
            SetPrivateFieldValue(obj, info.ObjectType, "isLoaded", (bool)info.GetValue("isLoaded", typeof(bool)));
            SetPrivateFieldValue(obj, info.ObjectType, "isModified", (bool)info.GetValue("isModified", typeof(bool)));

            return entityList;
        }

        static void EnsureEntitySet(SerializationInfo info)
        {
            if (!info.ObjectType.IsEntitySet())
            {
                throw new ArgumentException(info.ObjectType + " is not an EntitySet<>.", nameof(info));
            }
        }

        static bool HasLoadedOrAssignedValues(object obj, Type objectType)
        {
            return (bool)objectType
                .GetProperty("HasLoadedOrAssignedValues", BindingFlags.Instance | BindingFlags.Public)
                .GetValue(obj, null);
        }

        static bool ShouldSerializeEntitySet(object obj, Type objectType)
        {
            var entitiesField = objectType
                .GetField("entities", BindingFlags.Instance | BindingFlags.NonPublic);
            var entities = entitiesField.GetValue(obj);
            var countProperty = entities.GetType()
                .GetProperty("Count", BindingFlags.Instance | BindingFlags.Public);

            // Count is looked up on the runtime type of entities; zero skips item copying even
            // when HasLoadedOrAssignedValues is true.
            return (int)countProperty.GetValue(entities, null) > 0;
        }

        static object[] GetItemsFromEntitySet(object obj, Type objectType)
        {
            var sourceField = objectType
                .GetField("source", BindingFlags.Instance | BindingFlags.NonPublic);
            sourceField.SetValue(obj, null); // Null out source to suppress lazy loading.

            // Null entries are dropped, so a set that held nulls comes back shorter.
            return ((IEnumerable<object>)obj)
                .Where(x => x != null)
                .ToArray();
        }

        /// <summary>
        /// A missing non-public instance field makes GetField return null and the GetValue call
        /// throw; a value of another type fails the cast.
        /// </summary>
        static TResult GetPrivateFieldValue<TResult>(object obj, Type objectType, string fieldName)
        {
            return (TResult)objectType
                .GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(obj);
        }

        static void SetPrivateFieldValue(object obj, Type objectType, string fieldName, object value)
        {
            objectType
                .GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(obj, value);
        }
    }
}
