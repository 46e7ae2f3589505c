/*
 * Redeclares the indexer with new, so calls through this interface bind to its indexer rather than
 * IDictionary's.
 */
namespace TelroFen.Lib.Utils.Collections;

public interface INullValueDictionary<T, U> : IDictionary<T, U>
{
    new U this[T key] { get; set; }
}
