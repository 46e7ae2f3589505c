/*
 * Standby image source: None, File, or Resource, with values 0 to 2.
 */
namespace TelroFen.Lib.Enums;

public enum StandbyImageOptionType
{
    None,
    File,
    Resource
}
