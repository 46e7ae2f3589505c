/*
 * Turns a SemaphoreSlim wait into an IDisposable, so a using block releases it.
 */
using TelroFen.Lib.Utils;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelroFen.Lib.Extensions;

public static class SemaphoreSlimExtensions
{
    public static async Task<IDisposable> WaitAsyncAndScope(this SemaphoreSlim semaphoreSlim)
    {
        await semaphoreSlim.WaitAsync();
        // The release runs on dispose, so each acquired scope must be disposed exactly once to
        // keep the count balanced.
        return new ScopeAction(() => { semaphoreSlim.Release(); });
    }

    public static IDisposable WaitAndScope(this SemaphoreSlim semaphoreSlim)
    {
        semaphoreSlim.Wait();
        return new ScopeAction(() => { semaphoreSlim.Release(); });
    }


}
