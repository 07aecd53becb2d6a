// Stand-in for Box's client library JSON formatters (Box.FileSharing.Internal.JsonFormatters).
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Box.FileSharing.Internal.JsonFormatters
{
    /// <summary>Reads an item of mixed type (folder items, search results, event sources) as BoxFile, BoxFolder or BoxWebLink by its "type".</summary>
    public class BoxResourceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(BoxResource);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var item = JObject.Load(reader);
            var type = (string)item["type"];
            BoxResource resource = type == "file" ? new BoxFile() : type == "folder" ? new BoxFolder()
                : type == "web_link" ? (BoxResource)new BoxWebLink() : new BoxResource();
            using (var itemReader = item.CreateReader()) serializer.Populate(itemReader, resource);
            return resource;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    /// <summary>The settings every answer of the service is read with.</summary>
    public static class BoxJson
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter(), new BoxResourceConverter() },
            DateTimeZoneHandling = DateTimeZoneHandling.Local,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static T Read<T>(string json) => string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
