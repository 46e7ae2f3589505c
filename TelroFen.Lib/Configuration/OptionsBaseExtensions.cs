/*
 * Reads, writes and removes an options property's stored value by the key in its
 * PreferenceSaveAttribute, selecting the property through a lambda. Values are kept as strings. A
 * flag set is stored in source.Preferences, while any other set goes to the VolatilePreferences
 * map.
 */
using System.Linq.Expressions;
using System.Reflection;
using TelroFen.Lib.Configuration.Attributes;
using TelroFen.Lib.Enums;

namespace TelroFen.Lib.Configuration;

internal static class OptionsBaseExtensions
{
    /// <summary>
    /// Test mask: an attribute is persisted only if its flags are a subset of these two.
    /// </summary>
    private const ApplicationEnvironement ALL_ALLOWED = ApplicationEnvironement.Development | ApplicationEnvironement.Production; 

    public static string? Get<TSource, TField>(this TSource source,
        Expression<Func<TSource, TField>> expression
        , object? defaultValue
    )
        where TSource : UploaderConfiguration.OptionsBase
    {
        // The lambda must be a direct member access to a property carrying the attribute;
        // otherwise the cast or the null attribute throws.
        var attr = ((MemberExpression?)expression.Body)?.Member.GetCustomAttribute<PreferenceSaveAttribute>()!;
        // For example, Development alone passes the subset test, while any other bit fails it.
        if ((attr.Environement & ALL_ALLOWED) == attr.Environement)
            return source.Preferences.Get<string?>(attr.Key, defaultValue:defaultValue?.ToString());
        // A missing volatile key returns defaultValue as a string.
        return !source.VolatilePreferences.ContainsKey(attr.Key) ? defaultValue?.ToString() : source.VolatilePreferences[attr.Key];
    }

    public static void Set<TSource, TField, TValue>(this TSource source
        , Expression<Func<TSource, TField>> expression
        , TValue value
    ) 
        where TSource : UploaderConfiguration.OptionsBase
    {
        var attr = ((MemberExpression?)expression.Body)?.Member.GetCustomAttribute<PreferenceSaveAttribute>()!;
        // A null value is passed to Preferences as null but removes a volatile key.
        if ((attr.Environement & ALL_ALLOWED) == attr.Environement)
            source.Preferences.Set<string?>(attr.Key, value?.ToString());
        else if (value == null)
            source.VolatilePreferences.Remove(attr.Key);
        else
            source.VolatilePreferences[attr.Key] = value.ToString()!;
    }

    public static void Remove<TSource, TField>(this TSource source
        , Expression<Func<TSource, TField>> expression
    )
        where TSource : UploaderConfiguration.OptionsBase
    {
        var attr = ((MemberExpression?)expression.Body)?.Member.GetCustomAttribute<PreferenceSaveAttribute>()!;
        if ((attr.Environement & ALL_ALLOWED) == attr.Environement)
            source.Preferences.Remove(attr.Key);
        else
            source.VolatilePreferences.Remove(attr.Key);
    }
}
