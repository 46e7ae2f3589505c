/*
 * Backs up and restores a thermostat's database points over its serial link using the VLB
 * protocol. PullThermostatContract picks the points in the configured backup categories that match
 * the thermostat's platform and model. It reads each one with a get-point request and returns a
 * save/restore contract holding the values it could read. PushThermostatContract picks matching
 * points from such a contract, writes each one back, then makes one retry pass over the failures.
 * Both methods report through optional callbacks and space their requests at least 50 ms apart.
 */
using CSharpFunctionalExtensions;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.Protocols.VLB;
using System.ComponentModel;
using TelroFen.Lib.Configuration;
using Microsoft.Maui.ApplicationModel;

namespace TelroFen.Lib.Extensions;
public static class DeviceContextExtensions
{
    public static async Task<UploaderContractSaveRestore> PullThermostatContract(this DeviceContext context,
        UploaderConfiguration configuration,
        IVLB_Protocol protocol,
        Action<DeviceContext, int>? start = null,
        Func<DeviceContext, int, int, Task>? progress = null,
        Action<DeviceContext, UploaderContractDbPoint, VLB_ErrorCode?, byte[]>? error = null,
        Func<DeviceContext, Result, Task>? end = null)
    {
        // Both the loaded contract and the detected thermostat are required, because the point
        // filter and the snapshot header read from them.
        if (context.UploaderContract == null)
        {
            throw new InvalidOperationException("UploaderContract is null");
        }
        if (context.Thermostat == null)
        {
            throw new InvalidOperationException("Thermostat is null");
        }

        // Platform is turned into an int because the contract's points list platforms and model
        // numbers as ints; a missing model counts as 0.
        var platform = context.Thermostat.Platform.ToInt();
        int model = context.Thermostat.Model.GetValueOrDefault();

        // A point in several configured categories is yielded once per category, and Distinct
        // collapses those repeats using the point type's default equality. The query is lazy, so
        // Count and the loop below each enumerate it.
        IEnumerable<UploaderContractDbPoint> dbPoints = configuration.BackupRestore.Categories.SelectMany(category => context.UploaderContract.Device.DbPoints.Where(dbPoint => dbPoint.CategoryGroups.Contains(category) && dbPoint.Platforms.Contains(platform) && dbPoint.ModelNumbers.Contains(model))).Distinct();

        // The snapshot copies the language entries and records the contract name, firmware and app
        // version; a missing database revision is stored as "0". Points are added only after a
        // successful read.
        UploaderContractSaveRestore dataBaseByDbPointsId = new()
        {
            ContractVersion = context.UploaderContractName ?? string.Empty,
            FirmwareRevision = context.Thermostat.Firmware,
            UploaderRevision = VersionTracking.Default.CurrentVersion.ToString(),
            Languages = context.UploaderContract.Languages.Select(l => l.Clone()).ToList(),
            Device = new()
            {
                DbPoints = [],
                DbRev = context.Thermostat.DbRev?.ToString() ?? "0",
                Model = model.ToString() ?? string.Empty
            }
        };

        SerialPortComm? serialComPort = context.SerialPortComm;

        // start gets the total before the loop, then progress gets a 1-based index and that total
        // (1 of 12 up to 12 of 12); progress's returned task is not awaited.
        int pointCount = dbPoints.Count();
        int pointProgressCounter = 0;
        start?.Invoke(context, pointCount);
        UInt16Converter ushortConverter = new();
        bool errorOccured = false;
        foreach (UploaderContractDbPoint dbPoint in dbPoints)
        {
            _ = progress?.Invoke(context, ++pointProgressCounter, pointCount);

            // If the converter can't parse the Id as a ushort, the run is marked failed and the
            // point is reported with an empty request byte array and skipped.
            ushort pointId = 0;
            try
            {
                pointId = (ushort)ushortConverter.ConvertFromString(dbPoint.Id);
            }
            catch (Exception)
            {
                errorOccured = true;
                error?.Invoke(context, dbPoint, VLB_ErrorCode.OptMiscPointWriteError, Array.Empty<byte>());
                continue;
            }

            await Task.Delay(50);

            // Builds a get-point request for the converted point Id at the fixed port address and
            // encodes it with the caller's protocol.
            byte[] requestData = VLB_Commands.GetPointRequest(SerialPortComm.COM_PORT_ADDRESS, pointId).Encode(protocol);
            Result<VLB_Message, Exceptions.TelroFenException> sp_result = await serialComPort.Request(requestData, 5000);
            // A failed request and a reply with a non-zero status both count as failed reads. The
            // error callback gets the status as a code, or null when the request itself failed,
            // plus the request bytes.
            if (!sp_result.IsSuccess || sp_result.Value.ToVLB_MessageReadResponse().Status != (byte)VLB_ErrorCode.VLB_ERROR_NONE)
            {
                errorOccured = true;
                error?.Invoke(context, dbPoint, sp_result.IsSuccess ? (VLB_ErrorCode?)sp_result.Value.ToVLB_MessageReadResponse().Status : null, requestData);
                continue;
            }
            // Saved points store platforms and model numbers as strings, which is why
            // PushThermostatContract compares against string forms.
            UploaderContractSaveRestoreDbPoint newDbPoint = new()
            {
                AddedInDbRev = dbPoint.AddedInDbRev,
                CategoryGroups = dbPoint.CategoryGroups.Select(c => c).ToList(),
                Id = dbPoint.Id,
                ModelNumbers = dbPoint.ModelNumbers.Select(m => m.ToString()).ToList(),
                Name = dbPoint.Name,
                Platforms = dbPoint.Platforms.Select(p => p.ToString()).ToList(),
                Type = dbPoint.Type,
                Max = dbPoint.Max,
                Min = dbPoint.Min,
            };
            byte[] dataReceived = sp_result.Value.ToVLB_MessageReadResponse().Payload;
            // Only the four integer types get a Value, decoded from the payload's first two bytes
            // as a 16-bit number; points of other types are still saved, with Value left unset.
            switch (dbPoint.Type)
            {
                case DbPointType.UINT16:
                case DbPointType.INT16:
                case DbPointType.UINT8:
                case DbPointType.ENUM8:
                    newDbPoint.Value = dataReceived.GetInt16From2BytesArray().ToString();
                    break;
                case DbPointType.BITMAP8:
                    break;
                case DbPointType.BOOLEAN:
                    break;
                case DbPointType.CHAR_STR:
                    break;
                default:
                    break;
            }
            dataBaseByDbPointsId.Device.DbPoints.Add(newDbPoint);
        }
        // The end callback gets a failure with a fixed message if any point failed, yet the
        // returned snapshot still holds every point that was read; the end task is not awaited.
        _ = (end?.Invoke(context, Result.SuccessIf(!errorOccured, $"Cannot restore all points")));
        return dataBaseByDbPointsId;
    }
    public static async Task PushThermostatContract(this DeviceContext context,
            UploaderConfiguration configuration,
            IVLB_Protocol protocol,
            UploaderContractSaveRestore contract,
            Action<DeviceContext, int>? start = null,
            Func<DeviceContext, int, int, Task>? progress = null,
            Action<DeviceContext, UploaderContractSaveRestoreDbPoint>? success = null,
            Action<DeviceContext, UploaderContractSaveRestoreDbPoint, VLB_ErrorCode?, byte[]>? error = null,
            Func<DeviceContext, Result, Task>? end = null
        )
    {
        SerialPortComm? serialComPort = context.SerialPortComm;
        UInt16Converter ushortConverter = new();
        bool errorOccured = false;
        VLB_ErrorCode? vlbErrorCode = null;
        // Runs one pass over the given points: each is encoded and written, then either reported
        // to success or added to the returned retry list. Each pass also updates the shared
        // errorOccured and vlbErrorCode and calls start again with its own count.
        Func<IEnumerable<UploaderContractSaveRestoreDbPoint>, Task<IEnumerable<UploaderContractSaveRestoreDbPoint>>> funcRestore =
            async (IEnumerable<UploaderContractSaveRestoreDbPoint> dbPoints) =>
            {
                List<UploaderContractSaveRestoreDbPoint> pointsToRetry = [];
                int pointCount = dbPoints.Count();
                int pointProgressCounter = 0;
                start?.Invoke(context, pointCount);
                foreach (UploaderContractSaveRestoreDbPoint dbPoint in dbPoints)
                {
                    _ = progress?.Invoke(context, ++pointProgressCounter, pointCount);

                    byte[] value = [];
                    // Only integer types can be encoded, turning the Value string into two bytes;
                    // any other type fails on every pass without a request being sent.
                    switch (dbPoint.Type)
                    {
                        case DbPointType.UINT16:
                        case DbPointType.INT16:
                        case DbPointType.UINT8:
                        case DbPointType.ENUM8:
                            value = dbPoint.Value.ToInt16().Get2BytesArrayFromInt16();
                            break;
                        case DbPointType.BITMAP8:
                        case DbPointType.BOOLEAN:
                        case DbPointType.CHAR_STR:
                        default:
                            vlbErrorCode = VLB_ErrorCode.OptMiscPointWriteError;
                            errorOccured = true;
                            pointsToRetry.Add(dbPoint);
                            error?.Invoke(context, dbPoint, vlbErrorCode, Array.Empty<byte>());
                            continue;
                    }

                    ushort pointId = 0;
                    try
                    {
                        pointId = (ushort)ushortConverter.ConvertFromString(dbPoint.Id);
                    }
                    catch (Exception)
                    {
                        vlbErrorCode = VLB_ErrorCode.OptMiscPointWriteError;
                        errorOccured = true;
                        pointsToRetry.Add(dbPoint);
                        error?.Invoke(context, dbPoint, vlbErrorCode, Array.Empty<byte>());
                        continue;
                    }

                    await Task.Delay(50);

                    byte[] requestData = VLB_Commands.WritePointRequest(SerialPortComm.COM_PORT_ADDRESS, pointId, value, true).Encode(protocol);
                    Result<VLB_Message, Exceptions.TelroFenException> sp_result = await serialComPort.Request(requestData, 5000);
                    // A failed request or a non-zero write status sends the point to the retry
                    // list; vlbErrorCode becomes null when the request itself failed.
                    if (!sp_result.IsSuccess || sp_result.Value.ToVLB_MessageWriteResponse().Status != (byte)VLB_ErrorCode.VLB_ERROR_NONE)
                    {
                        vlbErrorCode = sp_result.IsSuccess ? (VLB_ErrorCode?)sp_result.Value.ToVLB_MessageWriteResponse().Status : null;
                        errorOccured = true;
                        pointsToRetry.Add(dbPoint);
                        error?.Invoke(context, dbPoint, vlbErrorCode, requestData);
                        continue;
                    }
                    success?.Invoke(context, dbPoint);
                }
                return pointsToRetry;
            };

        // Platform and model are compared as strings to match how the saved contract stores them.
        string platform = context.Thermostat.Platform;
        int modelNumber = context.Thermostat.Model.GetValueOrDefault();

        IEnumerable<UploaderContractSaveRestoreDbPoint> dbPoints = configuration.BackupRestore.Categories.SelectMany(category => contract.Device.DbPoints.Where(dbPoint => dbPoint.CategoryGroups.Contains(category) && dbPoint.Platforms.Contains(platform) && dbPoint.ModelNumbers.Contains(modelNumber.ToString()))).Distinct();
        IEnumerable<UploaderContractSaveRestoreDbPoint> errorPoints = await funcRestore(dbPoints);
        // Failures get exactly one more pass, and errorOccured is cleared first so the end result
        // reflects only that pass. With 10 points of which 3 fail, start is called with 10 and
        // then 3; if those 3 then succeed, end gets success.
        if (errorPoints.Any())
        {
            errorOccured = false;
            await funcRestore(errorPoints);
        }
        // The failure message is the last error code recorded in either pass, or "Error" when that
        // code is null.
        _ = (end?.Invoke(context, Result.SuccessIf(!errorOccured, vlbErrorCode?.ToString() ?? "Error")));
    }
}
