/*
 * Gives enum fields display text: a MenuStringEntry attribute holds each field's text, and
 * GetMenuString reads it back by reflection.
 */
namespace TelroFen.Lib.ControlFlows;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class MenuStringEntry : Attribute
{
    public string Text { get; protected set;  }

    public MenuStringEntry(string text)
    {
        Text = text;
    }
}

public static class MenuStringEntryExtensions
{
    public static string GetMenuString(this Enum value)
    {            
        // A value with no matching field, such as an undefined number, or a field without the
        // attribute gives an empty string.
        MenuStringEntry[]? attributes = value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof (MenuStringEntry), false) as MenuStringEntry[];
        return attributes == null || attributes.Length == 0
            ? string.Empty
            : attributes[0].Text;
    }
}
