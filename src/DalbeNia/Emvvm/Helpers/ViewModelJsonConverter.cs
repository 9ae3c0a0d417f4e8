/*
 * Reads and writes a ViewModelEntry as a JSON object with a "k" kind string and a "v" view-model
 * body. The kind selects the concrete view-model type on reading.
 */
using System;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalbeNia.Emvvm.Helpers
{
    class ViewModelJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(ViewModelEntry).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                var result = new ViewModelEntry();
                JToken jToken = JToken.ReadFrom(reader);
                var children = jToken.Children<JProperty>();
                result.Kind = jToken.Value<string>("k");
                // The registered mapping for the kind supplies the concrete type, so "v" can be
                // built as the right subclass rather than the abstract base.
                result.Value = (Base.ObservableViewModel)jToken["v"].ToObject(ViewModelManager.GetMappingFor(result.Kind).ViewModelType);
                return result;
            }
            catch (Exception)
            {

            }
            // Any failure while reading, such as a missing "k" or "v" or an unknown kind, is
            // swallowed and the entry comes back as null.
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("k");
            writer.WriteValue(((ViewModelEntry)value).Kind);
            writer.WritePropertyName("v");
            // Builds the body with JObject.FromObject instead of the serializer passed in, then
            // writes it under "v".
            JObject o = JObject.FromObject(((ViewModelEntry)value).Value);
            o.WriteTo(writer);
            writer.WriteEndObject();
        }
    }
}
