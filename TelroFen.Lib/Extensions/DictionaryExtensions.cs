/*
 * Dictionary helpers that add a key and return true only when it was new, and otherwise either
 * overwrite or keep the existing value.
 */
namespace TelroFen.Lib.Extensions;

public static class DictionaryExtensions
{
    public static bool AddOrUpdate<K, V>(this Dictionary<K, V> dict, K key, V value)
    {
        if (dict.ContainsKey(key))
        {
            dict[key] = value;
            return false;
        }

        dict.Add(key, value);
        return true;
    }

    public static bool AddOrSkip<K, V>(this Dictionary<K, V> dict, K key, V value)
    {
        if (dict.ContainsKey(key))
        {
            return false;
        }

        dict.Add(key, value);
        return true;
    }
}
