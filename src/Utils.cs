/*
 * Thin wrappers over System.Text.Json with default options: names match exactly and
 * case-sensitively, and null input deserialises to default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoDex
{
    public class Utils
    {
        public static string JSONSerialise<T>(T item)
        {
            return JsonSerializer.Serialize(item);
        }

        public static T? JSONDeserialise<T>(string? json)
        {
            if (json == null)
                return default;

            return JsonSerializer.Deserialize<T>(json);
        }
    }
}
