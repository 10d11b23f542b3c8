/*
 * Serializes and deserializes JSON with Json.NET using one shared settings object. Output is
 * compact, null and default-valued members are left out, type names are written for every object,
 * and date time zones are left as read. On deserialization, a converter is attached for that call
 * only; it builds objects for interfaces marked with DynamicGeneratedAttribute through
 * ARLiveDynamicType<T>.NewInstance and fills them from the JSON.
 */
namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    using System;
    using VALNEVIK.ARLive.Dynamic;
    using VALNEVIK.Huxley.VersionIndependent.Utilities.CommandLineApplication;
    using Newtonsoft.Json;

    /// <summary>
    /// This class uses JSON.NET to serialize/deserialize JSON.
    /// </summary>
    public class JsonSerializer
    {
        public JsonSerializer()
        {
            // TypeNameHandling.All writes a "$type" member for every object and uses it when
            // reading. DefaultValueHandling.Ignore drops members equal to their default, such as 0
            // or false.
            Settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                TypeNameHandling = TypeNameHandling.All,
                DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
            };
        }

        public JsonSerializerSettings Settings { get; set; }

        public T Deserialize<T>(string jsonText)
        {
            // The converter is added to the shared Settings only for this call, and the finally
            // block removes it even when deserialization throws.
            var converter = new DynamicJsonConverter();
            Settings.Converters.Add(converter);
            try
            {
                return JsonConvert.DeserializeObject<T>(jsonText, Settings);
            }
            finally
            {
                Settings.Converters.Remove(converter);
            }
        }

        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        private class DynamicJsonConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                // Serialize never attaches this converter, so it only takes part in reads.
                throw new NotImplementedException("The converter should only be attached to deserializer");
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                // A JSON null maps to null without creating a target object.
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                // The target is built by calling the static NewInstance of
                // ARLiveDynamicType<objectType> through reflection, and Populate then fills its
                // members from the current JSON object.
                var dynamicObject = CreateTarget(objectType);
                serializer.Populate(reader, dynamicObject);
                return dynamicObject;
            }

            private object CreateTarget(Type objectType)
            {
                return typeof(ARLiveDynamicType<>).MakeGenericType(objectType).GetMethod("NewInstance").Invoke(null, null);
            }

            /// <summary>
            /// Only interfaces carrying DynamicGeneratedAttribute are claimed; all other types go
            /// through Json.NET's normal handling.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                if (!objectType.IsInterface)
                {
                    return false;
                }

                var attrib = Extensions.GetCustomAttribute<VALNEVIK.Huxley.API.DynamicGeneratedAttribute>(objectType);
                return attrib != null;
            }
        }
    }
}
