/*
 * Dictionary whose INullValueDictionary indexer returns default(U) for a missing key instead of
 * throwing, for example null or 0; the ordinary Dictionary indexer still throws.
 */
using System.Collections.Generic;

namespace TelroFen.Lib.Utils.Collections
{
    public class NullValueDictionary<T, U> : Dictionary<T, U>, INullValueDictionary<T, U>
    where T : class
    {
        public NullValueDictionary() { }
        public NullValueDictionary(IDictionary<T, U> dictionary) : base(dictionary) { }

        U INullValueDictionary<T, U>.this[T key]
        {
            get
            {
                TryGetValue(key, out U value);
                return value;
            }
            set { base[key] = value; }
        }
    }
}
