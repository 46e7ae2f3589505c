using System;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Runs the given action on Dispose, so a using block ends with it; every Dispose call runs it
    /// again.
    /// </summary>
    public class ScopeAction : IDisposable
    {
        private readonly Action _action;

        public ScopeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action.Invoke();
        }
    }
}
