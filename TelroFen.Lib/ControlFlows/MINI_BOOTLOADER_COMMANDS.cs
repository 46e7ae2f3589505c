/*
 * Mini-bootloader commands; UPDATE_AUTO_BOOTLOADER is value 0 but its menu entry is "2".
 */
namespace TelroFen.Lib.ControlFlows;

public enum MINI_BOOTLOADER_COMMANDS
{
    [MenuStringEntry("2")]
    UPDATE_AUTO_BOOTLOADER,

    [MenuStringEntry("1")]
    QUIT_TO_AUTO_BOOTLOADER,

    [MenuStringEntry("0")]
    QUIT_TO_APP
}
