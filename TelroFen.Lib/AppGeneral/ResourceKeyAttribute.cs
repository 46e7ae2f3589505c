/*
 * Carries one resource key string, read-only through Key, and can be placed on any target.
 */
namespace TelroFen.Lib.AppGeneral;

public class ResourceKeyAttribute : Attribute
{
    public ResourceKeyAttribute(string key)
    {
        Key = key;
    }

    public string Key { get; }
}
