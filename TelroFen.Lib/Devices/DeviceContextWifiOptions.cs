/*
 * Holds one device's Wi-Fi data in two parts. The first is the credentials used to authenticate,
 * which are validated through their data annotations and hashed with their salt. The second is a
 * set of strings describing the module and its network, all null until something sets them.
 */
using System.ComponentModel.DataAnnotations;
using CSharpFunctionalExtensions;
using TelroFen.Lib.Configuration.Attributes;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Devices;

/// <summary>
///     What the program knows of one device's Wi-Fi module: the user it authenticates with and what the module reported.
/// </summary>
public class DeviceContextWifiOptions
{
    public DeviceContextWifiUserAuthenticationOptions UserAuthentication { get; } = new();
    public DeviceContextWifiModuleStaticOptions Module { get; } = new();

    public class DeviceContextWifiUserAuthenticationOptions
    {
        /// <summary>
        /// The defaults are "admin" with an empty password and an empty salt.
        /// </summary>
        public string Username { get; set; } = "admin";

        [ValidationPassword]
        public string Password { get; set; } = string.Empty;

        public string Salt { get; set; } = string.Empty;

        /// <summary>
        /// Recomputed on every read from the current Salt and Password.
        /// </summary>
        public string PasswordHash => CryptoHelper.HashSaltPassword(Salt, Password);

        /// <summary>
        /// Copies the three string values, so later changes to either object don't reach the other.
        /// </summary>
        public void CopyFrom(DeviceContextWifiUserAuthenticationOptions other)
        {
            Username = other.Username;
            Password = other.Password;
            Salt = other.Salt;
        }

        public Result<ResultEmpty, TelroFenException> Validate()
        {
            try
            {
                // Passing true validates the attributes of every property, including the password
                // attribute, not only Required ones.
                Validator.ValidateObject(this, new ValidationContext(this), true);
                return ResultEmpty.Empty;
            }
            catch (Exception ex)
            {
                // Any exception, whether a ValidationException or another, is turned into a failed
                // Result instead of propagating.
                return TelroFenExceptions.Validation(ex, nameof(DeviceContextWifiUserAuthenticationOptions));
            }
        }
    }

    public class DeviceContextWifiModuleStaticOptions
    {
        public string? FirmwareVersion { get; set; }
        public string? MACAddress { get; set; }
        public string? NetworkSSID { get; set; }
        public string? NetworkSignal { get; set; }
        public string? NetworkStatus { get; set; }
        public string? NetworkIP { get; set; }
        public string? NTPStats { get; set; }
    }
}
