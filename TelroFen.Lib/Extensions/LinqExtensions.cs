/*
 * ForEach overloads for sync actions, async actions and async actions returning a Result, plus
 * adding many items to a list.
 */
using CSharpFunctionalExtensions;

using TelroFen.Lib.Exceptions;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelroFen.Lib.Extensions;

public static class LinqExtensions
{
    public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
    {
        foreach (T item in collection)
        {
            action(item);
        }
    }

    /// <summary>
    /// Items are awaited one after another inside Task.Run, so they never overlap and the loop runs
    /// off the caller's thread.
    /// </summary>
    public static async Task ForEach<T>(this IEnumerable<T> collection, Func<T, Task> action)
        => await Task.Run(async () =>
        {
            foreach (T item in collection)
            {
                await action(item);
            }
        });

    public static async Task<Result> ForEach<T, U>(this IEnumerable<T> collection, Func<T, Task<Result>> action)
        where U : TelroFenException
        => await Task.Run<Result>(async () =>
        {
            foreach (T item in collection)
            {
                Result result = await action(item);
                // Stops at the first failure and returns that Result. Later items are not
                // processed.
                if (result.IsFailure) return result;
            }
            return Result.Success();
        });

    public static void AddMany<T>(this IList<T> list, params T[] items)
    => items.ForEach(item=> list.Add(item));
}
