using System;
using System.Threading.Tasks;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Awaits the given task-returning function on DisposeAsync, so an await using block ends by
    /// running it; each DisposeAsync call invokes it again.
    /// </summary>
    public class ScopeActionAsync : IAsyncDisposable
    {
        private readonly Func<Task> _action;

        public ScopeActionAsync(Func<Task> action)
        {
            _action = action;
        }
        public async ValueTask DisposeAsync()
        {
            await _action.Invoke();
        }
    }
}
