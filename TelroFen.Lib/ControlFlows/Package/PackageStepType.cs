/*
 * Kinds of package steps, each tagged with a resource key attribute. They run from booting the
 * mini bootloader, through the uploads, to booting the application, with values 0 to 12 in
 * declaration order.
 */
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.ControlFlows.Package;

public enum PackageStepType
{
    [ResourceKey("IDS_UPLOAD_STEP_BOOT_MINIBOOTLOADER")]
    BootMiniBootloader,

    [ResourceKey("IDS_UPLOAD_STEP_BOOT_BOOTLOADER")]
    BootBootloader,

    [ResourceKey("IDS_UPLOAD_STEP_BOOTLOADER")]
    Bootloader,

    [ResourceKey("IDS_UPLOAD_STEP_FIRMWARE")]
    Firmware,

    [ResourceKey("IDS_UPLOAD_STEP_IMAGE")]
    StandbyImage,

    [ResourceKey("IDS_UPLOAD_STEP_FONTS")]
    Fonts,

    [ResourceKey("IDS_UPLOAD_STEP_LUA")]
    Lua,

    [ResourceKey("IDS_UPLOAD_STEP_CUSTOMLUA")]
    CustomLua,

    /// <summary>
    /// Logs is the only step whose resource key is a download key rather than an upload key.
    /// </summary>
    [ResourceKey("IDS_DOWNLOAD_STEP_LOG")]
    Logs,

    [ResourceKey("IDS_UPLOAD_STEP_VCM")]
    VCM,

    [ResourceKey("IDS_UPLOAD_STEP_PACKAGE")]
    Package,

    [ResourceKey("IDS_UPLOAD_STEP_PACKAGE_VALIDATE")]
    PackageValidate,

    [ResourceKey("IDS_UPLOAD_STEP_BOOT_APPLICATION")]
    BootApplication
}
