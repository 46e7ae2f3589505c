/*
 * Thin System.Text.Json wrappers, plus a copy made by writing an object out and reading it back.
 */
using System.Text.Json;

namespace TelroFen.Lib.Extensions;

public static class JsonExtensions
{
    public static T FromJson<T>(this string json) 
        => JsonSerializer.Deserialize<T>(json);

    public static string ToJson<T>(this T obj, JsonSerializerOptions options = null)
        => JsonSerializer.Serialize(obj, options);

    // Create a copy of the object in memory
    public static T ToJsonCopy<T>(this T obj, JsonSerializerOptions options = null)
        => obj.ToJson(options).FromJson<T>();
}
