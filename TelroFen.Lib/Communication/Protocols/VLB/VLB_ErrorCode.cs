namespace TelroFen.Lib.Communication.Protocols.VLB;

/// <summary>
/// Status byte values. 0 through 11 come from the device; 253 is also raised locally when a
/// received frame cannot be parsed.
/// </summary>
public enum VLB_ErrorCode : byte
{
    VLB_ERROR_NONE = 0,
    VLB_ERROR_INVALID_CHECKSUM = 1,
    VLB_ERROR_INVALID_MSG_SIZE = 2,
    VLB_ERROR_INVALID_DB_ID = 3,
    VLB_ERROR_INVALID_CMD_TYPE = 4,
    VLB_ERROR_UNEXPECTED_MSG_SIZE = 5,
    VLB_ERROR_SAVE_ERROR = 6,
    VLB_ERROR_READ_ERROR = 7,
    VLB_ERROR_ALARM_DB_ID_NOT_FOUND = 8,
    VLB_ERROR_INVALID_PROPRTY_ID = 9,
    VLB_ERROR_COMMAND_FAILED = 10,
    VLB_ERROR_RESTRICTED_ACCESS = 11,
    // Not a device code: the device did not answer
    LOCAL_ERROR_LISTENING_FAILED = 252,
    VLB_ERROR_CMD_UNPARSABLE = 253,
    VLB_ERROR_CMD_SPECIFIC_RESPONSE_ALREADY_SENT = 254,
    // Not a device code: a point id that cannot be parsed or a point type that cannot be written
    OptMiscPointWriteError = 255
}
