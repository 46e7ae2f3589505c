/*
 * Environments as combinable flags; for example, Development|Test is 3.
 */
namespace TelroFen.Lib.Enums;

[Flags]
public enum ApplicationEnvironement
{
    All = 0,
    Development = 1,
    Test = 2,
    Production = 4,
    Never = 1024
}
