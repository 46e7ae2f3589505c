using System;
using System.Threading;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Changes the current thread's priority for a using scope: the constructor saves the old
    /// value, Dispose restores it, so Dispose must run on the same thread.
    /// </summary>
    internal class ScopeThreadPriority : IDisposable
    {
        private readonly ThreadPriority _priority;
        public ScopeThreadPriority(ThreadPriority scopePriority)
        {
            _priority = Thread.CurrentThread.Priority;
            Thread.CurrentThread.Priority = scopePriority;
        }

        public void Dispose()
        {
            Thread.CurrentThread.Priority = _priority;
        }
    }
}
