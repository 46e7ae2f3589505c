using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Devices;

/// <summary>
///     A representation of a thermostat's configuration.
/// </summary>
public record ThermostatConfiguration
{
    public string? Firmware { get; init; }
    public int? Model { get; init; }
    public string? Platform { get; set; }
    public string? AutobootloaderVersion { get; init; }
    public int? DbRev { get; set; }
    public WifiStatus WifiStatus { get; set; }
    public bool DownloadLogEnabled { get; set; }
    
    /// <summary>
    /// Returns true if the <c>version</c> is less than the current <c>Firmware</c> version.
    /// </summary>
    /// <param name="version">Version to compare the current <c>Firmware</c> version with.</param>
    /// <returns>True if <c>version</c> is downgrade, otherwise false.</returns>
    public bool IsVersionDowngrade(Version version)
    {
        // Components compare numerically, so 1.2 is below 1.10. A null extracted firmware makes
        // this false, so unknown firmware never counts as a downgrade.
        return version < Firmware.TryExtractVersion();
    }
}
