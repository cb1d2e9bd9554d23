/*
 * Newtonsoft converter for members declared as the abstract DataSet. A JSON null reads as null,
 * and every object is read as a SQLServerDataSet, whatever it contains.
 */
using System;
using System.Data;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alnorel.CyraVan.Core.Compliance {
    public class DataSetJsonConverter : JsonConverter {

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DataSet);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null!;
            }
            var jsonString = JObject.Load(reader).ToString();
            var deserializedObject = JsonConvert.DeserializeObject<SQLServerDataSet>(jsonString);

            return deserializedObject!;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // Writes with the value's runtime type through a fresh serializer that shares the
            // converters. CanConvert matches only DataSet itself, so the concrete type does not
            // re-enter this converter.
            var jsonString = JsonSerializer.CreateDefault(new JsonSerializerSettings { Converters = serializer.Converters });
            jsonString.Serialize(writer, value, value!.GetType());
        }
    }
}
