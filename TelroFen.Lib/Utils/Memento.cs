/*
 * Keeps a snapshot of a value made with AnyClone's Clone; Snapshot stores a clone and Restore
 * hands out a new clone of it, so the stored snapshot can be restored again later.
 */
using AnyClone;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Memento Pattern
    /// </summary>
    public class Memento<T>
    {
        public T Value { get; private set; }

        public Memento()
        {
        }

        public Memento(T value)
        {
            Snapshot(value);
        }

        public void Snapshot(T value)
        {
            Value = value.Clone();
        }

        public void Restore(out T target)
        {
            target = Value.Clone();
        }
    }
}
