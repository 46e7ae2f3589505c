/*
 * Attribute that attaches one CSS class string to a field, exposed read-only through Css.
 */
namespace TelroFen.Lib.AppGeneral;

[AttributeUsage(AttributeTargets.Field)]
public class CssClassAttribute : Attribute
{
    public CssClassAttribute(string css)
    {
        Css = css;
    }

    public string Css { get; }
}
