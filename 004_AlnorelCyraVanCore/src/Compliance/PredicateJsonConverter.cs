/*
 * Newtonsoft converter for members declared as Predicate. Every JSON object is read as a
 * DefaultPredicate. Writing goes through a fresh serializer using the value's runtime type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Alnorel.CyraVan.Core.Util;
using System;

namespace Alnorel.CyraVan.Core.Compliance {
    public class PredicateJsonConverter : JsonConverter {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Predicate);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var jsonString = JObject.Load(reader).ToString();
            var deserializedObject = JsonConvert.DeserializeObject<DefaultPredicate>(jsonString);

            return deserializedObject!;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // CanConvert accepts only Predicate itself, so a subclass value serialized by its
            // runtime type does not re-enter this converter. The shared converters still apply to
            // nested values.
            var jsonString = JsonSerializer.CreateDefault(new JsonSerializerSettings { Converters = serializer.Converters });
            jsonString.Serialize(writer, value, value!.GetType());
        }
    }
}
