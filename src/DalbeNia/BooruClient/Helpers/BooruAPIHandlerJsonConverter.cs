using System;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalbeNia.BooruClient.Helpers
{
    /// <summary>
    /// Stores a profile's site adapter as its settings plus its name under "type", and reads it
    /// back as an adapter of that name.
    /// </summary>
    internal class BooruAPIHandlerJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(BooruAPIHandler).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var json = JObject.FromObject(value, serializer);
            json.AddFirst(new JProperty("type", BooruAPIHandlersManager.GetBooruAPIHandlerNameFor((BooruAPIHandler)value)));
            json.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var json = JObject.Load(reader);
            var name = (string)json["type"] ?? string.Empty;
            // The back-end's gallery adapter is not one of the sites' adapters, so it is not
            // looked up by name.
            var handler = name == BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(new StandardAPIHandler())
                ? new StandardAPIHandler()
                : BooruAPIHandlersManager.GetBooruAPIHandlerObjectFor(name);
            serializer.Populate(json.CreateReader(), handler);
            return handler;
        }
    }
}
