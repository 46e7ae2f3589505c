/*
 * Auto-bootloader commands, each tagged with a one-character menu string entry. A member's integer
 * value is not its menu character: UPDATE_APPLICATION is 0 but maps to "1", and QUIT_TO_APP is 11
 * but maps to "0".
 */
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.ControlFlows;

public enum AUTO_BOOTLOADER_COMMANDS
{
    [ResourceKey("IDS_UPLOAD_APLICATION")]
    [MenuStringEntry("1")]
    UPDATE_APPLICATION,

    [ResourceKey("IDS_UPLOAD_IMAGE")]
    [MenuStringEntry("2")]
    UPDATE_STANDBY_IMAGE,

    [ResourceKey("IDS_UPLOAD_FONT")]
    [MenuStringEntry("3")]
    UPDATE_FONT,

    [ResourceKey("IDS_UPLOAD_LUA")]
    [MenuStringEntry("4")]
    UPDATE_LUA,

    [ResourceKey("IDS_DOWNLOAD_LOGS")]
    [MenuStringEntry("5")]
    DOWNLOAD_LOGS,

    [ResourceKey("IDS_UPLOAD_ZIGBEE")]
    [MenuStringEntry("6")]
    UPDATE_ZIGBEE,

    [MenuStringEntry("7")] DETECT_ZIGBEE,

    [ResourceKey("IDS_UPLOAD_PACKAGE")]
    [MenuStringEntry("F")]
    UPDATE_PACKAGE,

    [MenuStringEntry("G")]
    APPLY_UPDATE_PACKAGE,

    [MenuStringEntry("H")]
    VALIDATE_UPDATE_PACKAGE_VERSION,

    [MenuStringEntry("I")]
    VALIDATE_PACKAGE_APP_ASSETS_VERSION,

    [MenuStringEntry("0")] QUIT_TO_APP
}
