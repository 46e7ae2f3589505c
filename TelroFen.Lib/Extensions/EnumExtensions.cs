/*
 * Reads attributes attached to enum members through reflection, gives a shortcut for
 * DescriptionAttribute text, and tests whether a value appears in a list.
 */
namespace TelroFen.Lib.Extensions;

using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

public static class EnumExtensions
{
    public static TAttribute GetEnumAttribute<TAttribute, TEnum>(this TEnum enumValue)
        where TEnum : struct, Enum, IConvertible
    {
        if (!typeof(TEnum).IsEnum)
        {
            return default;
        }
        string valueString = enumValue.ToString();
        // A value with no single named member, such as a combined flags value whose text is "A,
        // B", finds no field, so default is returned and Description yields null.
        FieldInfo field = enumValue.GetType().GetField(valueString);
        if (field != null)
        {
            object[] attributes = field.GetCustomAttributes(typeof(TAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                return (TAttribute)attributes[0];
            }
        }
        return default;
    }

    public static bool In<T>(this T item, params T[] items)
    {
        return items.Contains(item);
    }

    public static string Description<T>(this T enumValue)
        where T : struct, Enum, IConvertible
    {
        return enumValue.GetEnumAttribute<DescriptionAttribute, T>()?.Description;
    }
}
