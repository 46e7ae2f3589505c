/*
 * Point value types, UINT16 through CHAR_STR, with values 0 to 6.
 */
namespace TelroFen.Lib.Loaders.FM8.Models;

public enum DbPointType
{
    UINT16,
    INT16,
    UINT8,
    ENUM8,
    BITMAP8,
    BOOLEAN,
    CHAR_STR
}
