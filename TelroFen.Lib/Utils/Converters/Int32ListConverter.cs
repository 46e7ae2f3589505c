using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Utils.Converters
{
    /// <summary>
    /// Reads and writes an int list as a JSON array of strings; each element is converted with the
    /// ToInt extension, and written back with ToString.
    /// </summary>
    public class Int32ListConverter : JsonConverter<IReadOnlyList<int>>
    {
        public override IReadOnlyList<int> Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            List<int> lst = new List<int>();
            // The reader starts on StartArray, so this steps onto the first element; for [] it
            // lands straight on EndArray and an empty list comes back.
            reader.Read();
            // Stopping on EndArray leaves the reader on the array's last token, where the
            // serializer expects it after Read returns; GetString throws if an element is not a
            // string.
            while (reader.TokenType != JsonTokenType.EndArray)
            {
                lst.Add(reader.GetString().ToInt());
                reader.Read();
            }
            return lst;
        }

        public override void Write(Utf8JsonWriter writer, IReadOnlyList<int> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            value.ForEach(v => writer.WriteStringValue(v.ToString()));
            writer.WriteEndArray();
            writer.Flush();
        }
    }
}
