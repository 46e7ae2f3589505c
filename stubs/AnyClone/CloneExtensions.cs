// Stand-in for the AnyClone package (not served here): a deep copy through System.Text.Json
// of the public properties, which is what the program's memento needs.
using System.Text.Json;

namespace AnyClone
{
    public static class CloneExtensions
    {
        public static T Clone<T>(this T sourceObject)
        {
            if (sourceObject is null)
                return sourceObject;
            var type = sourceObject.GetType();
            return (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(sourceObject, type), type)!;
        }
    }
}
