/*
 * Two bootloader menu tokens: abort is "a" and file feedback ready is "C".
 */
namespace TelroFen.Lib.ControlFlows;

public enum BootloaderMenuCommands
{
    [MenuStringEntry("a")]
    MENU_COMMANDS_ABORT,

    [MenuStringEntry("C")]
    MENU_FILE_FEEDBACK_READY
}
