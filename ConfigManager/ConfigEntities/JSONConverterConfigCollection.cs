/*
 * Reads and writes ConfigCollection<T> as a plain JSON array via List<T>; JSON null reads back as
 * null, not an empty collection.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ConfigManager.ConfigEntities
{
    public class JSONConverterConfigCollection<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ConfigCollection<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var items = serializer.Deserialize<List<T>>(reader);
            return items == null ? null : new ConfigCollection<T>(items);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Copying into List<T> keeps the serializer from re-entering this converter, as
            // CanConvert accepts only ConfigCollection<T>.
            serializer.Serialize(writer, new List<T>((ConfigCollection<T>)value));
        }
    }
}
