/*
 * Builds TelroFenException instances for the library, with one static factory per failure case and
 * a fixed message or message template for each. The TelroFenExceptionDescriptor attribute on a
 * factory sets the exception's ResourceKey and logging flags. The TelroFenException constructor
 * walks the call stack and keeps the descriptor of the first method that carries the attribute,
 * which is the factory itself when called from here. An exception created outside an attributed
 * method takes the descriptor of the nearest attributed caller, or none. ComPortNotUsable adds a
 * payload and YModemApplicationTooSlow adds a special marker.
 */
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Extensions;
using TelroFen.Resources;
using Serilog;
using System;
using System.Collections.Generic;

namespace TelroFen.Lib.Exceptions;

public static class TelroFenExceptions
{
    /// <summary>
    /// One shared instance made once when the class is initialized. Because SpecialMarker is a
    /// public field, setting it on Empty changes it for every holder of Empty.
    /// </summary>
    public static readonly TelroFenException Empty = new(null, "Empty Exception");

    #region Generic

    /// <summary>
    /// A generic exception that contain information the app should never be display in the first place.
    /// Developers should ensure validation should be in place to avoid getting those error with correct error codes and enumeration
    /// If validation for uses case cannot be put in place or used to use them frequently,
    /// then just make the exception code class as appropriate name and complete the message with info
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException Generic(string message, Exception? ex = null) => new(ex, message);

    /// <summary>
    /// Same as previous method but only pass exception (BE CAREFUL it comes from a .NET Framework exception, and it is often not pertinent for user as is.)
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException Generic(Exception ex) => new(ex, ex.Message);
    /// <summary>
    /// Unlike Generic, the caller supplies both the inner exception, which is required here, and
    /// its own message.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException Validation(Exception ex, string message) => new(ex, message);
    #endregion

    /// <summary>
    /// No inner exception and no property values, so the fixed text is the only detail kept.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException GenerateMicriumImage() => new(null, "Cannot genrerate Micrium Image required by the thermostat");

    #region ComPort

    /// <summary>
    /// The template keeps the {comPort} placeholder and comPort is passed as its property value;
    /// exception defaults to null when omitted.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ComPortNotOpen(string comPort, Exception? exception = null) => new(exception, "Com Port not open or ready. {comPort}", comPort);

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ComPortNotClose(string comPort, Exception? exception = null) => new(exception, "Com Port not closed. {comPort}", comPort);

    /// <summary>
    /// Unlike ComPortNotOpen, exception is nullable but has no default, so every call must pass it,
    /// possibly as null.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ComPortResponse(string comPort, Exception? exception) => new(exception, "Com Port response error. {comPort}", comPort);

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ComPortTimeout(string comPort, Exception? exception) => new(exception, "Com Port response has timed out. {comPort}", comPort);

    /// <summary>
    /// Get and set share the same message text, so only the wrapped ex tells the two cases apart.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ComPortGetPointRequest(Exception ex) => new(ex, "TOTO avec Martin");

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ComPortSetPointRequest(Exception ex) => new(ex, "TOTO avec Martin");

    /// <summary>
    /// Returns the generic TelroFenException&lt;CommandProcessor&gt;, so handlers can read the
    /// failing processor from Payload; no inner exception is kept.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException<CommandProcessor> ComPortNotUsable(CommandProcessor commandProcessor) => new(null, commandProcessor, "Bad app com port processor");
    #endregion

    #region Standby image

    /// <summary>
    /// The attribute sets no ResourceKey and the stack walk stops at this attributed method, so the
    /// exception's ResourceKey is null.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException StandbyImageFromResourceNotFound(string customStandbyImageName) => new(null, "Custom Image from resource not found {customStandbyImageName}", customStandbyImageName);

    /// <summary>
    /// ResourceKey is the name IDS_ERROR_INVALID_BMP_FILE, while the message is the text of a
    /// different resource, IDS_STANDBY_IMAGE_MSG_INVALID_BMP_FILE, with the filename passed as
    /// property value.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_ERROR_INVALID_BMP_FILE))]
    public static TelroFenException StandbyImageFromFileNotFound(string customStandbyImagefilename) => new(null, UploaderStrings.IDS_STANDBY_IMAGE_MSG_INVALID_BMP_FILE, customStandbyImagefilename);

    /// <summary>
    /// Gives the same message and ResourceKey as StandbyImageInvalidFile, so handlers cannot tell
    /// the two apart by these values.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_ERROR_VALIDATING_FILE))]
    public static TelroFenException StandbyImageValidationFailed() => new(null, UploaderStrings.IDS_STANDBY_IMAGE_MSG_INVALID_BMP_FILE);

    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_ERROR_VALIDATING_FILE))]
    public static TelroFenException StandbyImageInvalidFile() => new(null, UploaderStrings.IDS_STANDBY_IMAGE_MSG_INVALID_BMP_FILE);

    #endregion

    #region FM8 package file

    /// <summary>
    /// ResourceKey is the name IDS_INVALID_FM8 while the message text comes from
    /// IDS_UPGRADE_INVALID_FM8; ex is optional.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_INVALID_FM8))]
    public static TelroFenException FM8Invalid(Exception? ex = null) => new(ex, UploaderStrings.IDS_UPGRADE_INVALID_FM8);

    /// <summary>
    /// Message text and ResourceKey come from the same resource, as in FM8Incompatible and
    /// FM8CannotReadIniFile.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_UPGRADE_INVALID_FM8_WRONG_PASSWORD))]
    public static TelroFenException FM8InvalidPassword(Exception? ex = null) => new(ex, UploaderStrings.IDS_UPGRADE_INVALID_FM8_WRONG_PASSWORD);

    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_LINESTATUS_FM8_NOT_COMPATIBLE))]
    public static TelroFenException FM8Incompatible() => new(null, UploaderStrings.IDS_LINESTATUS_FM8_NOT_COMPATIBLE);

    /// <summary>
    /// Map to legacy.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_FAILED_PROCESSING_FM8))]
    public static TelroFenException FM8FailedProcessing(Exception ex) => new(ex, UploaderStrings.IDS_UPGRADE_INVALID_FM8);

    /// <summary>
    /// Shares its message text with FM8Invalid and FM8FailedProcessing, so ResourceKey, here
    /// IDS_UPGRADE_INVALID_FM8, is what separates these three cases.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.IDS_UPGRADE_INVALID_FM8))]
    public static TelroFenException FM8CannotReadIniFile(Exception? ex = null) => new(ex, UploaderStrings.IDS_UPGRADE_INVALID_FM8);

    /// <summary>
    /// Plain English message with no ResourceKey, unlike the FM8 factories above that use resource
    /// text.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException FM8IniFileContentNotValid(Exception? ex = null) => new(ex, "Ini file content not valid");

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException FM8CannotReadCfgFile(Exception? ex = null) => new(ex, "Cannot read cfg file");

    #endregion

    #region contract and update
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException NoContractForSelectedUpdate(string update) => new(null, "No contract for selected update: {update}", update);

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException FM8CannotReadCfgFileForProductVersion(string productVersion) => new(null, "Cannot read cfg file for product version {productVersion}", productVersion);

    #endregion

    #region Lua files
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException LuaFileFileNotFound(string luaFilename) => new(null, "Lua file not found {luaFilename}", luaFilename);

    /// <summary>
    /// The value passed for {limit} is limit / 1000 with integer division, so a limit of 65536 is
    /// reported as 65 while size stays the raw count.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException LuaFileExceedLimit(int limit, long size) => new(null, "Lua file exceed {limit}k: {size}", limit / 1000, size);

    #endregion

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException WiFiOptionsReadBackup(Exception ex) => new(ex, "Wificonfiguration file not valid");

    // VLB exceptions
    #region VLB exceptions

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException VLB_MessageTooShort(int length, int awaitedLength) => new(null, "Message too short: {length} and require at least {awaitedLength}", length, awaitedLength);

    /// <summary>
    /// Takes no data, so the text alone describes the failure and no inner exception is kept.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException VLB_MessageUnparsable() => new(null, "Message cannot be parse, might contain non hex char.");

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException VLB_MessageWrongLength(int length, int awaitedLength) => new(null, "Message length {length} doesn't match actual data length {awaitedLength}.", length, awaitedLength);

    /// <summary>
    /// Both CRC values arrive as strings and are passed in order as the {crc} and {awaitedCrc}
    /// property values.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException VLB_MessageBadCRC(string crc, string awaitedCrc) => new(null, "Message CRC {crc} doesn't match actual CRC {awaitedCrc}.", crc, awaitedCrc);

    /// <summary>
    /// Keeps the parse exception e as inner exception and the raw data string as property value.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException VLB_MessageErrorParse(Exception e, string data) => new(e, "Cannot convert message data to actual VLB Message {data}.", data);

    #endregion

    #region NEW CONTROL FLOWS

    /// <summary>
    /// Built by concatenation, so mode "Upload" gives "Cannot enter this mode to perform action:
    /// Upload." and a null mode leaves an empty gap before the period.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ControlFlowCannotEnterMode(string mode) => new(null, "Cannot enter this mode to perform action: " + mode + ".");

    /// <summary>
    /// Uses interpolation, so mode and deviceId are already inside the message text rather than
    /// passed as property values.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ControlFlowFailToMemento(string mode, string deviceId) => new(null, $"Cannot enter this mode to perform action: {mode} fail to memento: {deviceId}.");

    /// <summary>
    /// Same concatenation pattern as ControlFlowCannotEnterMode; mode is the only varying part.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ControlFlowEnterModeTimeout(string mode) => new(null, "Timeout when entring mode: " + mode + ".");

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ControlFlowEnterModeValidationFailed(string mode) => new(null, "Cannot validate when entring mode: " + mode + ".");

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ControlFlowTimeout(string info) => new(null, "Flow control timeout: " + info + ".");

    /// <summary>
    /// One of three factories here with ApplicationLog set as well as ConsoleLog; all other
    /// attributed factories set ConsoleLog only.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ApplicationLog = true)]
    public static TelroFenException ControlFlowFileUploadFailed(string filepath) => new(null, "File transfer failed: " + filepath + ".");

    /// <summary>
    /// t is written through its enum ToString, so the message names the PackageStepType member, or
    /// shows its number if that value is undefined.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ApplicationLog = true)]
    public static TelroFenException ControlFlowWrongType(PackageStepType t) => new(null, $"Flow is impossible for type: {t}.");

    [TelroFenExceptionDescriptor(ConsoleLog = true, ApplicationLog = true)]
    public static TelroFenException ControlFlowFileUploadDowngradeSkipped(string filepath) => new(null, "File transfer skipped and cannot downgrade: " + filepath + ".");
    #endregion

    #region ComContextExceptions

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException ComContextNotExists(string port) => new(null, "The port {port} doesn't exists", port);

    /// <summary>
    /// This factory has no descriptor, so the stack walk goes on to its callers: ResourceKey and
    /// the log flags come from the first attributed caller, or stay unset if none has the
    /// attribute.
    /// </summary>
    public static TelroFenException ComContextNotFound(string deviceId) => new(null, "The device id {deviceId} cannot be found", deviceId);
    #endregion

    #region YModemExceptions

    /// <summary>
    /// File name is not valid to transfer
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemFileNameInvalid(string filename) => new(null, "Invalid filename to transfer file: " + filename);

    /// <summary>
    /// Not enough data to extract YModem block header
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemBlockHeaderNoEnoughData() => new(null, "Not enough data to extract YModem block header");

    /// <summary>
    /// Bad YModem block header code
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemBlockHeaderBadCode(byte code) => new(null, "Bad YModem block header code: " + code.ToHex());

    /// <summary>
    /// Bad YModem block header block complement
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemBlockHeaderInvalidOnesComplement(byte blockNum, byte complementOnes) => new(null, "Bad YModem block header number: " + blockNum.ToHex() + " with complement ones: " + complementOnes.ToHex());

    /// <summary>
    /// YModem block no block found
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemBlockNoBlockReceived() => new(null, "No block received");

    /// <summary>
    /// YModem CRC block content is not validated
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemBlockBadCrc() => new(null, "YModem block bad CRC");

    /// <summary>
    /// YModem block content is not validated
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemBlockBadBlockNumber(int receivedBlock, int awaitedBlock) => new(null, $"YModem bad block number {receivedBlock} and awaited {awaitedBlock}");

    /// <summary>
    /// Data has be requested by the device and sent. There is No End Of Transfer ack from the device
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemNoEotReceived() => new(null, "YModem no End Of Transfer received");

    /// <summary>
    /// Data is received after EOT and we should receive ASCII code which is not
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemNoAsciiCodeReceived() => new(null, "YModem no ASCII Code received");

    /// <summary>
    /// The only factory here that sets SpecialMarker; every other one leaves it None. The object
    /// initializer runs after the constructor, so the descriptor lookup is unaffected.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException YModemApplicationTooSlow() => new(null, "YModem start detection too slow and device gave up")
    {
        SpecialMarker = TelroFenException.SpecialExceptionMarker.AppTooSlow
    };

    #endregion

    #region wifi

    /// <summary>
    /// user is joined into the text by concatenation; no property values are passed.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException WifiSaltUnautorized(string user) => new(null, "Salt for user is unauthorized: " + user + ", user should probably be created.");

    [TelroFenExceptionDescriptor(ConsoleLog = true)]
    public static TelroFenException WifiCreateUserAlreadyExist(string user) => new(null, "Cannot create user: " + user + ", it probably already exist.");

    #endregion

    #region File
    /// <summary>
    /// filePath appears twice, first reduced by GetFileName and then in full; ResourceKey is the
    /// name INVALID_FILE_FORMAT.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.INVALID_FILE_FORMAT))]
    public static TelroFenException FileFormatError(string filePath) => new(null, "Format for file: " + filePath.GetFileName() + " is invalid. Full path: " + filePath);

    /// <summary>
    /// Same two-part path layout as FileFormatError, with ResourceKey FILE_DOES_NOT_EXIST.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.FILE_DOES_NOT_EXIST))]
    public static TelroFenException FileDoesntExist(string filePath) => new(null, "File: " + filePath.GetFileName() + " is not found. Full path: " + filePath);
    #endregion

    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.LOADED_MTC_FILE_NOT_FOUND))]
    public static TelroFenException LoadedMTCFileNotFound(string filePath) => new(null, "MTC File: " + filePath.GetFileName() + " is not found despite being loaded. Full path: " + filePath);

    /// <summary>
    /// ids are joined with ", " through each item's ToString, so comPort 3 gives "com3" followed by
    /// the ids. An empty list leaves nothing after the colon, and a null list makes string.Join
    /// throw.
    /// </summary>
    [TelroFenExceptionDescriptor(ConsoleLog = true, ResourceKey = nameof(UploaderStrings.LATS_VLB_DB_ID_FAILED))]
    public static TelroFenException LatsVlbDbIdFailed(List<VLB_DB_ID> ids, int comPort) => new(null, $"LATS device com{comPort} cannot set VLB DB ID: {string.Join(", ", ids)}");
}
