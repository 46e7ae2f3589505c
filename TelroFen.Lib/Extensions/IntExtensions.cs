/*
 * Converts text to an int with a fallback, and a double to an int that is null when the double is
 * zero.
 */
namespace TelroFen.Lib.Extensions;

public static class IntExtensions
{
    public static int ToInt(this string value, int defaultVal = 0)
    {
        // Text that does not parse, such as "abc", an empty string or null, gives defaultVal.
        if (int.TryParse(value, out int newValue))
            return newValue;
        return defaultVal;
    }

    public static int? ToIntNullableZero(this double value, int defaultVal = 0)
        => value != 0 ? (int)value : null;
}
