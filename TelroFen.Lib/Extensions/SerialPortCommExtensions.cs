/*
 * Talks to a thermostat over a serial port using the VLB protocol. One method parses platform and
 * bootloader revision out of a text banner. Another reads platform, firmware, logger status,
 * database revision and model with point or model requests, then sends the go-to-bootloader
 * command and pings Wi-Fi, gathering the answers into a ThermostatConfiguration. A third writes a
 * string to the device display. Failures come back as a TelroFenException inside a Result instead
 * of being thrown.
 */
using CSharpFunctionalExtensions;

using Microsoft.Extensions.DependencyInjection;

using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.Wifi;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Utils;
using System;
using System.Threading.Tasks;

using static TelroFen.Lib.Communication.Protocols.VLB.VLB_Commands;
using static TelroFen.Lib.Communication.Protocols.VLB.VLB_Extensions;
using static TelroFen.Lib.Communication.Protocols.VLB.VLB_Message_Extensions;
using static TelroFen.Lib.Extensions.PortExtensions;


namespace TelroFen.Lib.Extensions;

public static class SerialPortCommExtensions
{
    private const string PLATFORM_PREFIX = "Platform: ";
    private const string REVISION_PREFIX = "(Revision ";

    public static ThermostatConfiguration ExtractThermostatInfo(this string textResponse)
    {
        // Both markers must be present. Otherwise platform "0" and version "Unknown" are returned.
        if (textResponse.IndexOf(PLATFORM_PREFIX) != -1 && textResponse.IndexOf(REVISION_PREFIX) != -1)
        {
            string platform = textResponse[(textResponse.IndexOf(PLATFORM_PREFIX) + PLATFORM_PREFIX.Length)..];
            string autobootloaderVersion = textResponse[(textResponse.IndexOf(REVISION_PREFIX) + REVISION_PREFIX.Length)..];

            return new ()
            {
                Platform = platform[..platform.IndexOf("-")].Trim(),
                AutobootloaderVersion = autobootloaderVersion[..autobootloaderVersion.IndexOf(")")].Trim(),
            };
        }

        return new()
        {
            Platform = 0.ToString(),
            AutobootloaderVersion = "Unknown",
        };
    }

    public static async Task<Result<ThermostatConfiguration, TelroFenException>> PullThermostatInfo(
        this SerialPortComm commPort,
        WifiHelper wifiHelper,
        IVLB_Protocol protocol)
    {
        var logger = StaticServiceProvider.Provider.GetRequiredService<Serilog.ILogger>();
        try
        {
            // The local helpers capture protocol and send each request with a timeout of 5000.
            Task<Result<VLB_Message, TelroFenException>> getInfoResponse(SerialPortComm commPort, VLB_DB_ID id)
            => commPort.Request(GetPointRequest(SerialPortComm.COM_PORT_ADDRESS, id).Encode(protocol), 5000);

            Task<Result<VLB_Message, TelroFenException>> sendMsgResponse(SerialPortComm commPort, VLB_MessageReadRequest msg)
                => commPort.Request(msg.Encode(protocol), 5000);

            // Platform, firmware, model and the bootloader command are required: a failed request
            // is logged and its error returned at once.
            Result<VLB_Message, TelroFenException> resultResponsePlatform = await getInfoResponse(commPort, VLB_DB_ID.VLB_DB_ID_PLATFORM);
            if (!resultResponsePlatform.IsSuccess)
            {
                logger.Error($"[COM{commPort.Port}] Could not get VLB_DB_ID_PLATFORM: {resultResponsePlatform.Error}");
                // The error converts implicitly to a failed Result.
                return resultResponsePlatform.Error;
            }

            Result<VLB_Message, TelroFenException> resultFirmware = await getInfoResponse(commPort, VLB_DB_ID.VLB_DB_ID_CSV_FIRMWARE_REV);
            if (!resultFirmware.IsSuccess)
            {
                logger.Error($"[COM{commPort.Port}] Could not get VLB_DB_ID_CSV_FIRMWARE_REV: {resultFirmware.Error}");
                return resultFirmware.Error;
            }

            bool downloadLogEnabled = false;
            // The logger status is optional. A failed request leaves download logging false, and
            // it counts as enabled only when the read status is the enum's default value.
            Result<VLB_Message, TelroFenException> resulDownloadLog = await getInfoResponse(commPort, VLB_DB_ID.DB_ID_MV_LOGGER_STATUS);
            if (resulDownloadLog.IsSuccess)
                downloadLogEnabled = resulDownloadLog.Value.ToVLB_MessageReadResponse().StatusEnum == default;

            int? dbRev = null;
            Result<VLB_Message, TelroFenException> resultDbRev = await getInfoResponse(commPort, VLB_DB_ID.VLB_DB_ID_IV_DB_REV);
            // The database revision is left null unless the request succeeds and its read status
            // is the default value.
            if (resultDbRev.IsSuccess && resultDbRev.Value.ToVLB_MessageReadResponse().StatusEnum == default)
                dbRev = resultDbRev.Value.ToVLB_MessageReadResponse().Payload.GetInt16From2BytesArray();

            Result<VLB_Message, TelroFenException> resultModelRequest = await sendMsgResponse(commPort, GetModelRequest(SerialPortComm.COM_PORT_ADDRESS));
            if (!resultModelRequest.IsSuccess)
            {
                logger.Error($"[COM{commPort.Port}] Could not get VLB_DB_ID_MODEL: {resultModelRequest.Error}");
                return resultModelRequest.Error;
            }

            // The go-to-bootloader command comes after every read, so the device answers the reads
            // first. If the command fails, the values already read are thrown away.
            Result<VLB_Message, TelroFenException> goToBootloaderRequest = await sendMsgResponse(commPort, GoToBootloaderRequest(SerialPortComm.COM_PORT_ADDRESS));
            if (!goToBootloaderRequest.IsSuccess)
            {
                logger.Error($"[COM{commPort.Port}] Could not got to bootloader: {goToBootloaderRequest.Error}");
                return goToBootloaderRequest.Error;
            }

            // A failed ping only sets WifiStatus to NotPresent and does not fail the call.
            var isWifiConnected = (await wifiHelper.Ping(commPort)).IsSuccess;

            // The payloads are decoded only after every required request has succeeded, so a bad
            // payload throws into the catch below.
            string firmware = resultFirmware.Value.GetString();
            int model = resultModelRequest.Value.ToVLB_MessageReadResponse().Payload.GetInt16From2BytesArray();
            int platform = resultResponsePlatform.Value.ToVLB_MessageReadResponse().Payload.GetInt16From2BytesArray();
            // This path leaves AutobootloaderVersion empty. Only ExtractThermostatInfo fills it.
            string autobootloaderVersion = string.Empty;
           
            return new ThermostatConfiguration() 
            {
                Firmware = firmware,
                Model = model,
                Platform = platform.ToString(),
                AutobootloaderVersion = autobootloaderVersion,
                WifiStatus = isWifiConnected ? WifiStatus.PresentNotAuthenticated : WifiStatus.NotPresent,
                DownloadLogEnabled = downloadLogEnabled,
                DbRev = dbRev
            };
        }
        catch (Exception e) 
        {
            logger.Error($"[COM{commPort.Port}] Error while {nameof(ExtractThermostatInfo)}");
            logger.LogException(e);
            // Any exception becomes a ComPortResponse error naming the port in its \\.\COMn form.
            return TelroFenExceptions.ComPortResponse(commPort.Port.ToFilenamePort(), e);
        }
    }

    public static async Task<Result<ResultEmpty, TelroFenException>> PushDisplayInfoOnDevice(this SerialPortComm commPort, IVLB_Protocol protocol, string info)
    {
        try
        {
            // A failed request returns its error. Exceptions become a Generic error, and success
            // returns ResultEmpty.Empty.
            var result = await commPort.Request(WriteDisplayString(SerialPortComm.COM_PORT_ADDRESS, info).Encode(protocol), 5000);
            if (!result.IsSuccess)
            {
                return result.Error;
            }
        }
        catch (Exception ex)
        {
            return TelroFenExceptions.Generic(ex);
        }
        return ResultEmpty.Empty;
    }
}
