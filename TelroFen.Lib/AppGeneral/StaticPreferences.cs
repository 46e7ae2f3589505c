/*
 * Keeps preferences in memory in a single dictionary behind the IPreferences interface, and
 * ignores every sharedName argument, so all callers share one store.
 */
using Microsoft.Maui.Storage;

using System.Collections.Generic;

namespace TelroFen.Lib.AppGeneral;

public class StaticPreferences : IPreferences
{
    readonly Dictionary<string, object> _preferences = new();

    public void Clear(string? sharedName = null)
    {
        _preferences.Clear();
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        return _preferences.ContainsKey(key);
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        // The stored object is cast directly, so storing an int and asking for Get<long> throws
        // InvalidCastException instead of returning defaultValue.
        return ContainsKey(key)
                   ? (T)_preferences[key]
                   : defaultValue;
    }

    public void Remove(string key, string? sharedName = null)
    {
        if (ContainsKey(key))
        {
            _preferences.Remove(key);
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        // Setting null removes the key, so a later Get returns defaultValue.
        if (value == null)
        {
            Remove(key);
            return;
        }

        _preferences[key] = value;
    }
}
