/*
 * Json.NET round-tripping with a fresh serializer per call. Output is compact and omits null
 * members, and when reading, JSON nulls leave the target's default value in place. Deserialization
 * builds only the declared type, so reading derived JSON as a base type drops the extra fields.
 */
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace Ellavan.Core.ApiV1.Serialization
{
    public static class NewtonsoftSerializer
    {
        private static JsonSerializer GetDefaultSerializer()
        {
            return new JsonSerializer()
            {
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        public static string SerializeToString<T>(T obj)
        {
            var strBuilder = new StringBuilder();

            using (var writer = new JsonTextWriter(new StringWriter(strBuilder)))
            {
                GetDefaultSerializer().Serialize(writer, obj);
            }

            return strBuilder.ToString();
        }

        public static T DeserializeFromString<T>(string str)
        {
            using (StringReader reader = new StringReader(str))
            {
                using (JsonTextReader jsonReader = new JsonTextReader(reader))
                {
                    return GetDefaultSerializer().Deserialize<T>(jsonReader);
                }
            }
        }
    }
}
