/*
 * Converts objects to and from UTF-8 JSON byte arrays with Json.NET; RabbitMQClient uses it for
 * message bodies. Both directions ignore unknown members, null values and default values, so
 * properties holding null or their type's default are left out of the output.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace SVNLib
{
    public class JsonValueConverter
    {
        public object DeserializeCore(Type type, byte[] value)
        {
            using (MemoryStream stream = new MemoryStream(value))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                JsonSerializer serializer = JsonSerializer.Create();
                serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
                serializer.NullValueHandling = NullValueHandling.Ignore;
                serializer.DefaultValueHandling = DefaultValueHandling.Ignore;
                return serializer.Deserialize(reader, type);
            }
        }
        public byte[] SerializeCore(object value, out long resultSize)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    JsonSerializer serializer = JsonSerializer.Create();
                    serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
                    serializer.NullValueHandling = NullValueHandling.Ignore;
                    serializer.DefaultValueHandling = DefaultValueHandling.Ignore;
                    serializer.Serialize(writer, value);

                }
                // The array is taken after the writer is disposed, which flushes its buffer into
                // the stream. MemoryStream allows ToArray after it is closed, and resultSize is
                // simply the array length.
                byte[] result = stream.ToArray();
                resultSize = result.Length;
                return result;
            }
        }
    }
}
