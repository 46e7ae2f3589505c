/*
 * Array concatenation and fixed-size chunking helpers. The params Concat overload prepends the
 * first array and routes through ConcatArrays, which sizes one result from the summed lengths and
 * copies each input after the previous one; the two single-element Concat overloads build their
 * result directly.
 */
using System.Diagnostics.CodeAnalysis;

namespace TelroFen.Lib.Extensions;

[SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
public static class ArrayExtensions
{
    public static T[] ConcatArrayWrapper<T>(IEnumerable<T[]> list)
    {
        return ConcatArrays(list.ToArray());
    }

    public static T[] ConcatArrays<T>(params T[][] list)
    {
        // Result length is the sum of all input lengths; for [1,2] and [3] it is 3, with copies at
        // offsets 0 and then 2.
        var result = new T[list.Sum(a => a.Length)];
        var offset = 0;
        for (var x = 0; x < list.Length; x++)
        {
            list[x].CopyTo(result, offset);
            offset += list[x].Length;
        }

        return result;
    }

    public static T[] Concat<T>(this T[] first, params T[][] list)
    {
        return ConcatArrayWrapper(list.Prepend(first));
    }

    public static T[] Concat<T>(this T[] first, T single_second)
    {
        var result = new T[first.Length + 1];
        first.CopyTo(result, 0);
        result[first.Length] = single_second;
        return result;
    }

    public static T[] Concat<T>(this T first, T[] second)
    {
        var result = new T[second.Length + 1];
        result[0] = first;
        second.CopyTo(result, 1);
        return result;
    }

    public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> data, int block_size)
    {
        // Block count is rounded up, so 10 items with block_size 4 give 3 blocks of 4, 4 and 2.
        var nb_block = (int)Math.Ceiling(data.Count() / (float)(block_size));
        for (var i = 0; i < nb_block; ++i)
        {
            // Each block is a deferred Skip/Take over data, evaluated only when that block is
            // enumerated.
            yield return data.Skip(i * block_size).Take(block_size);
        }
    }
}
