namespace TelroFen.Lib.Enums;

/// <summary>
/// This enum defines what command processor we are are talking to SHCU Device
/// </summary>
public enum CommandProcessor
{
    /// <summary>
    /// CMD_PROCESSOR_APP is zero, so an unset value reads as APP, not UNKNOWN.
    /// </summary>
    CMD_PROCESSOR_APP,
    CMD_PROCESSOR_APP_USB_LOCKED,
    CMD_PROCESSOR_AUTOBOOTLOADER,
    CMD_PROCESSOR_MINIBOOTLOADER,
    CMD_PROCESSOR_UNKNOWN
}
