/*
 * String parsing and formatting helpers, mostly extension methods. Parsers come as a throwing form
 * that calls Parse and a Try form that returns a default or null on bad input. The version helpers
 * share two precompiled regexes built once and swallow any exception, returning an empty Version
 * or an empty string.
 */
using System;
using System.Text.RegularExpressions;

namespace TelroFen.Lib.Extensions;

public static class StringExtensions
{
    public static Guid ToGuid(this string s) => new(s);
    public static int ToInt(this string s) => int.Parse(s);

    public static bool IsInt(this string s) => int.TryParse(s, out _);
    public static bool IsValidIp(this string s) => Regex.IsMatch(s, @"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$");
    /// <summary>
    /// Only DNS names and IPv4 pass; IPv6 and unknown host types return false.
    /// </summary>
    public static bool IsValidDomain(this string s) => Uri.CheckHostName(s) is UriHostNameType.Dns or UriHostNameType.IPv4;
    public static short ToInt16(this string s) => short.Parse(s);
    /// <summary>
    /// Null or empty gives default(T), the member with value 0. Matching ignores case, an unknown
    /// name throws, and a numeric string like "5" yields value 5 even if undefined.
    /// </summary>
    public static T ToEnum<T>(this string s) where T : Enum => !string.IsNullOrEmpty(s) ? (T)Enum.Parse(typeof(T), s, true) : default;

    /// <summary>
    /// Not an extension: it takes s by ref and removes every occurrence, so s "a-b-c" with check
    /// "-" becomes "abc" and returns true. An empty check passes Contains and then makes Replace
    /// throw.
    /// </summary>
    public static bool FindAndRemove(ref string s, string check)
    {
        if (s.Contains(check))
        {
            s = s.Replace(check, string.Empty);
            return true;
        }

        return false;
    }
    public static bool ToBool(this string s) => bool.Parse(s);
    public static bool TryToBool(this string s, bool default_value) => bool.TryParse(s, out bool value) ? value : default_value;
    public static int TryToInt(this string s, int default_value) => int.TryParse(s, out int value) ? value : default_value;
    public static int? TryToInt(this string s) => int.TryParse(s, out int value) ? value : null;

    /// <summary>A point id such as "0x2012" read as the enum member with that value, or null.</summary>
    public static TEnum? FromHexStringValue<TEnum, TUnderlying>(this string s) where TEnum : struct, Enum
    {
        // Any failure, including an unconvertible string, returns null. Enum.ToObject does not
        // check that the value is defined, so an unlisted number still yields a TEnum.
        try { return (TEnum)Enum.ToObject(typeof(TEnum), System.ComponentModel.TypeDescriptor.GetConverter(typeof(TUnderlying)).ConvertFromInvariantString(s)!); }
        catch (Exception) { return null; }
    }
    public static string ToLowerString<T>(this T s) => (s?.ToString() ?? "").ToLowerInvariant();
    public static string ToUpperString<T>(this T s) => (s?.ToString() ?? "").ToUpperInvariant();

    private static readonly Regex _versionRegex = new("[0-9]+\\.[0-9]+\\.[0-9]+", RegexOptions.Compiled);
    private static readonly Regex _versionLongRegex = new("[a-zA-Z]?[0-9]+\\.[0-9]+\\.[0-9]+-[0-9]+-[0-9a-zA-Z]*", RegexOptions.Compiled);

    public static Version TryExtractVersion(this string version_string)
    {
        Version version = new();

        try
        {
            if (!string.IsNullOrWhiteSpace(version_string))
            {
                var match = _versionRegex.Match(version_string);
                if (match.Success)
                {
                    // The regex guarantees three parts, so "v1.2.3-beta" gives 1.2.3 with Revision
                    // -1. A part too large for int throws, and the catch leaves the default 0.0.
                    version = new Version(match.Value);
                }
            }
        }
        catch (Exception) { /* ignored */ }

        return version;
    }

    public static string ExtractLongVersion(this string version_string)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(version_string))
            {
                var match = _versionLongRegex.Match(version_string);
                if (match.Success)
                {
                    // Returns the first match, such as "A1.2.3-45-g9f" inside a longer text; no
                    // match returns the empty string below.
                    return match.Value;
                }
            }
        }
        catch (Exception) { /* ignored */ }

        return string.Empty;
    }
}
