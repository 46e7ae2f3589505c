/*
 * Backup choice: leave unchanged, restore, or save, with values 0 to 2.
 */
namespace TelroFen.Lib.Enums;

public enum BackupRestoreOptionType
{
    NoChange,
    Restore,
    Save
}
