/*
 * JSON converter for nullable ints that are stored as strings. Reading accepts only a string
 * token: a null or empty string gives null, and a string int.TryParse can read gives that number.
 * Writing emits the number as a string, or a JSON null when there is no value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelroFen.Lib.Utils.Converters
{
    public class Int32Converter : JsonConverter<int?>
    {
        public override int? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                string str = reader.GetString();
                if (string.IsNullOrEmpty(str))
                {
                    return null;
                }
                else if(int.TryParse(str, out int result))
                {
                    return result;
                }
            }
            // Reached for any other token type, such as a bare number, and for a string that does
            // not parse, such as "12a".
            throw new JsonException();
        }

        public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.HasValue ? value.Value.ToString() : null);
            writer.Flush();
        }
    }
}
