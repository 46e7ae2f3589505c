/*
 * Helpers for Razor markup: turning a localized label with an ampersand into an access-key
 * element, toggling a bool property named by a lambda, and choosing CSS classes from a bool or
 * from enum attributes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

using System;
using System.Linq.Expressions;

namespace TelroFen.Lib.Extensions;
using static TelroFen.Lib.Extensions.ObjectExtensions;
using static TelroFen.Lib.Extensions.EnumExtensions;
using TelroFen.Lib.AppGeneral;

public static class HtmlExtensions
{
    public static MarkupString MakeShortcut(this LocalizedString text, string target = null)
    {
        // "&amp;" is turned into a plain "&" first, so an encoded ampersand also counts as the
        // shortcut marker.
        string rslt = text.Value.Replace("&amp;", "&");
        int idx = rslt.IndexOf("&");

        // With no marker the untouched text.Value is returned, not the decoded copy.
        if (idx == -1) return new MarkupString(text.Value);

        // The character after the first "&" is the key, so a trailing "&" makes Substring throw.
        // For "&Save" the key is "S".
        string access_key = rslt.Substring(idx + 1, 1);
        
        string replace = string.IsNullOrEmpty(target) ?
            $"<a class=\"shortcut\" accessKey=\"{access_key.ToLowerInvariant()}\">{access_key}</a>" :
            $"<label class=\"shortcut\" accessKey=\"{access_key.ToLowerInvariant()}\" for=\"{target}\">{access_key}</label>";

        // Drops the "&" and the key and splices in the element: "&Save" gives <a class="shortcut"
        // accessKey="s">S</a>ave.
        return (rslt.Substring(0, idx) + replace + rslt.Substring(idx + 2, rslt.Length - idx - 2)).ToMarkup();
    }

    public static void Not<TSource, TField>(this TSource obj, Expression<Func<TSource, TField>> expression) 
        where TSource : class
    {
        // The lambda body must be a plain member access such as x => x.Visible; any other shape
        // makes this cast throw InvalidCastException.
        var member = (MemberExpression)expression.Body;
        if (expression.ReturnType.Name.Equals("boolean", StringComparison.OrdinalIgnoreCase))
        {
            var name = member.Member.Name;
            // Reads and writes the property by name through reflection, so the property must have
            // a public getter and setter.
            var value = !obj.GetInstanceProperty<bool>(name);
            obj.SetInstanceProperty(name, value);
            return;
        }

        throw new ArgumentException($"The parameter field {member.Member.Name} must by a Boolean property type not a {expression.ReturnType.Name}");
    }

    public static string CssClass(this bool condition, string cssClassTrue, string cssClassFalse = null)
    {
        if (condition) return cssClassTrue;
        if (!string.IsNullOrEmpty(cssClassFalse)) return cssClassFalse;
        return string.Empty;
    }

    public static MarkupString ToMarkup(this string html)=>new (html);

    /// <summary>
    /// Reads the Key from the ResourceKeyAttribute on the enum value, found by GetEnumAttribute.
    /// </summary>
    public static string ResourceKey<TEnum>(this TEnum enu)
        where TEnum : struct, Enum, IConvertible
        => enu.GetEnumAttribute<ResourceKeyAttribute, TEnum>().Key;

    public static string CssClass<TEnum>(this TEnum enu)
        where TEnum : struct, Enum, IConvertible
        => enu.GetEnumAttribute<CssClassAttribute, TEnum>().Css;

}
