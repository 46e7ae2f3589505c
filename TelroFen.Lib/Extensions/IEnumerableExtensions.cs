/*
 * Position and emptiness helpers for sequences, each built on Count(), which walks the whole
 * sequence unless it is a collection.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelroFen.Lib.Extensions;

public static class IEnumerableExtensions
{
    public static int ToStartPosition<T>(this IEnumerable<T> list, int offset)
    {
        int count = list.Count();
        // A negative offset counts back from the end. With 10 items, -3 gives 7, 15 is clamped to
        // 10 and -20 is clamped to 0.
        int start = offset < 0 ? count + offset : offset;
        return System.Math.Clamp(start, 0, count);
    }

    public static bool IsEmpty<T>(this IEnumerable<T> list)
    => list.Count() == 0;

    public static bool IsNotEmpty<T>(this IEnumerable<T> list)
        => !list.IsEmpty();
}
