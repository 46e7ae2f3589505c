/*
 * Holds the values of one INI config section, as built by UploaderIni.GetCurrentConfig. Properties
 * are init-only, except ScreenImageDetails and the two parsed versions. ToString returns Label, so
 * the object displays as its label.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TelroFen.Lib.Devices;

namespace TelroFen.Lib.Loaders.FM8;

public class UploaderIniConfig
{
    public string ProductVersion { get; init; }
    public string Label { get; init; }
    public List<string> PlatformModels { get; init; }

    public string BootLoader { get; init; }

    public string Firmware { get; init; }

    public string Graphics { get; init; }

    public string VCM { get; init; }

    public string Lua { get; init; }

    public string ImageResolution { get; init; }

    public string Package { get; init; }

    public bool PackageDowngradeCheck { get; init; }

    public string BackupRestoreContract { get; init; }

    /// <summary>
    /// The parsed versions can only be set inside the library, and JsonIgnore leaves them out of
    /// serialized JSON.
    /// </summary>
    [JsonIgnore]
    public Version FirmwareVersion { get; internal set; }

    [JsonIgnore]
    public Version PackageVersion { get; internal set; }

    public ScreenImageDetails ScreenImageDetails { get; set; }

    public override string ToString()
    {
	    return Label;
    }
}
