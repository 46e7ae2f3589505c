/*
 * Runs the Wi-Fi module commands over one serial connection. Each Get/Post method builds a JSON
 * payload, adds credentials from the device context options and passes it to WifiHelper, which
 * returns a Result. The salt negotiated in GocSalt is stored on the shared device context options
 * object. That same object is later passed to CreateAuthNode and PutUser. Posts send values from
 * the global uploader configuration, and PostInfo and PostUser send values the caller supplies.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.Wifi.Responses;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Utils;
using static TelroFen.Lib.Devices.DeviceContextWifiOptions;

// ReSharper disable InconsistentNaming

namespace TelroFen.Lib.Communication.Wifi;

public class WifiOptionsEncoder
{
    private readonly WifiHelper _helper;
    private readonly DeviceContextWifiOptions _deviceContextOptions;
    private readonly UploaderConfiguration.WifiOptions _globalOptions;
    private readonly SerialPortComm _serialport;

    public WifiOptionsEncoder(DeviceContextWifiOptions deviceContextOptions, UploaderConfiguration.WifiOptions globalOptions,
        SerialPortComm port, WifiHelper helper)
    {
        _deviceContextOptions = deviceContextOptions;
        _globalOptions = globalOptions;
        _serialport = port;
        _helper = helper;
    }

    /// <summary>
    /// Any failure to read the current user's salt, transport errors included, takes the new-user
    /// path. A fresh salt is requested, stored on the shared options, and the user is then created
    /// with it. If that creation fails, the new salt stays stored anyway.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> GocSalt()
    {
        var currentSalt = await GetSaltCurrentUser();

        if (currentSalt.IsFailure)
        {
            var newSalt = await GetNewSalt();
            if (newSalt.IsFailure)
            {
                return newSalt.Error;
            }

            _deviceContextOptions.UserAuthentication.Salt = newSalt.Value;
            return await PutUser();
        }

        _deviceContextOptions.UserAuthentication.Salt = currentSalt.Value;
        return ResultEmpty.Empty;
    }

    public async Task<Result> Ping()
    {
        return await _helper.Ping(_serialport);
    }

    public async Task<Result<string, TelroFenException>> GetSaltCurrentUser()
    {
        return await GetSalt(_deviceContextOptions.UserAuthentication.Username);
    }

    public async Task<Result<string, TelroFenException>> GetSalt(string username)
    {
        var payload = new JsonObject();
        payload.GetSaltPayload(username);

        return await _helper.GetSalt(_serialport, payload);
    }

    public async Task<Result<string, TelroFenException>> GetNewSalt()
    {
        return await _helper.GetNewSalt(_serialport);
    }

    public async Task<Result<TimeResponse, TelroFenException>> GetTime()
    {
        // Read requests send only the credential node, with no extra keys.
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        return await _helper.GetTime(_serialport, payload);
    }

    public async Task<Result<ResultEmpty, TelroFenException>> PostTime()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        payload.TimePayload(_globalOptions.DateTime);

        return await _helper.PostTime(_serialport, payload);
    }

    public async Task<Result<InfoResponse, TelroFenException>> GetInfo()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        return await _helper.GetInfo(_serialport, payload);
    }

    public async Task<Result<ResultEmpty, TelroFenException>> PostInfo(string deviceName)
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        payload.InfoPayload(deviceName);

        return await _helper.PostInfo(_serialport, payload);
    }

    public async Task<Result<WifiResponse, TelroFenException>> GetWifi()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        return await _helper.GetWifi(_serialport, payload);
    }

    public async Task<Result<ResultEmpty, TelroFenException>> PostWifi()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        payload.WifiPayload(_globalOptions.Network);

        return await _helper.PostWifi(_serialport, payload);
    }

    public async Task<Result<NetworkResponse, TelroFenException>> GetNetwork()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        return await _helper.GetNetwork(_serialport, payload);
    }

    public async Task<Result<ResultEmpty, TelroFenException>> PostNetwork()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        payload.NetworkPayload(_globalOptions.IPConfiguration);

        return await _helper.PostNetwork(_serialport, payload);
    }

    public async Task<Result<BACnetResponse, TelroFenException>> GetBACnet()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        return await _helper.GetBACnet(_serialport, payload);
    }

    public async Task<Result<ResultEmpty, TelroFenException>> PostBACnet()
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        payload.BACnetPayload(_globalOptions.BACNetIp);

        return await _helper.PostBACnet(_serialport, payload);
    }

    /// <summary>
    /// The credential node is built from the current options before the copy is changed, so the
    /// request proves the old credentials while it carries the new ones.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PostUser(string newPassword)
    {
        var payload = WifiHelper.CreateAuthNode(_deviceContextOptions);
        var newUserOptions = new DeviceContextWifiUserAuthenticationOptions();
        // The password is changed on a copy, so the shared device context options keep the old
        // password if the update fails. UpdatePasswordPayload reads PasswordHash from this copy.
        newUserOptions.CopyFrom(_deviceContextOptions.UserAuthentication);

        newUserOptions.Password = newPassword;
        payload.UpdatePasswordPayload(newUserOptions);

        return await _helper.PostUser(_serialport, payload);
    }

    /// <summary>
    /// If auth is null, the user comes from the device context options. Either way the salt must be
    /// set first (for example by GocSalt) and the options must pass Validate before anything is
    /// sent.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PutUser(DeviceContextWifiUserAuthenticationOptions? auth = null)
    {
        var userOptions = auth ?? _deviceContextOptions.UserAuthentication;
        if (string.IsNullOrWhiteSpace(userOptions.Salt))
        {
            return TelroFenExceptions.Generic("Missing salt to create user, get a new salt before creating the user.");
        }

        var valid = userOptions.Validate();
        if (valid.IsFailure)
        {
            return valid.Error;
        }

        // The check is exact and case-sensitive. For a user named "admin" the request carries no
        // credentials. For any other name the credentials come from the device context options,
        // even when a different auth was passed in.
        var actualCred = userOptions.Username == "admin"
            ? new JsonObject()
            : WifiHelper.CreateAuthNode(_deviceContextOptions);

        actualCred.CreateUserPayload(userOptions);

        return await _helper.PutUser(_serialport, actualCred);
    }
}
