using System;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Sets a value for the length of a using scope through the setter: the constructor records the
    /// old value, from the getter or as passed, before applying the scope value, and Dispose writes
    /// the old value back.
    /// </summary>
    public class ScopeValue<T> : IDisposable
    {
        private readonly T _oldValue;
        private readonly Action<T> _setter;

        public ScopeValue(Func<T> getter, Action<T> setter, T scopeValue)
        {
            _setter = setter;
            _oldValue = getter();
            _setter(scopeValue);
        }
        public ScopeValue(T value, Action<T> setter, T scopeValue)
        {
            _setter = setter;
            _oldValue = value;
            _setter(scopeValue);
        }

        public void Dispose()
        {
            _setter(_oldValue);
        }
    }
}
