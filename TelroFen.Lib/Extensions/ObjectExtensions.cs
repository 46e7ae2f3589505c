/*
 * Reads and writes a public instance property by name through reflection.
 */
using System.Reflection;

namespace TelroFen.Lib.Extensions;

public static class ObjectExtensions
{
    public static T GetInstanceProperty<T>(this object instance, string fieldName)
    => (T)instance.GetType().GetProperty(fieldName)?.GetValue(instance);

    public static void SetInstanceProperty<T>(this object instance, string fieldName, T value)
    => instance.GetType().GetProperty(fieldName)?.SetValue(instance, value);
}
