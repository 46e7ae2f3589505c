/*
 * Lua option: None, value 0, or File, value 1.
 */
namespace TelroFen.Lib.Enums;

public enum LuaOptionType
{
    None,
    File
}
