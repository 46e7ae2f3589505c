/*
 * Attaches a preference key and an environment flag set to a property; the key-only constructor
 * uses ApplicationEnvironement.All.
 */
using TelroFen.Lib.Enums;

namespace TelroFen.Lib.Configuration.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class PreferenceSaveAttribute : Attribute
{
    public PreferenceSaveAttribute(string key) : this(ApplicationEnvironement.All, key) { }
    public PreferenceSaveAttribute(ApplicationEnvironement environement, string key)
    {
        Environement = environement;
        Key = key;
    }
    public ApplicationEnvironement Environement { get; }
    public string Key { get; }
}
