namespace TelroFen.Lib.ControlFlows.Package;

using System.Threading.Tasks;
using Devices;
using Extensions;

/// <summary>
/// Update package with content
/// </summary>
public class PackageFileData
{
    /// <summary>
    /// Constructor with binary data
    /// </summary>
    /// <param name="data"></param>
    public PackageFileData(byte[] data)
    {
        Data = data;
    }

    /// <summary>
    /// Binary data
    /// </summary>
    public byte[] Data { get; }
}

/// <summary>
/// Update package with files
/// </summary>
public class Package
{
    /// <summary>
    /// The two groups are kept apart because CloneSteps places each group after its own reboot
    /// step; a step in the wrong list would run after the wrong reboot.
    /// </summary>
    private readonly List<PackageStep> _miniBootloaderSteps = new();
    private readonly List<PackageStep> _bootloaderSteps = new();
    /// <summary>
    /// Keyed by the filename string exactly as given, so each distinct string is read from disk
    /// once, while two spellings of the same path are read twice.
    /// </summary>
    private readonly Dictionary<string, PackageFileData> _packageFileDatas = new();

    /// <summary>
    /// Optional download log folder
    /// </summary>
    public string? DownloadLogFolder { get; set; }

    /// <summary>
    /// Optional bootloader filename
    /// </summary>
    public string? BootloaderFile { get; set; }

    /// <summary>
    /// Optional firmware filename
    /// </summary>
    public string? FirmwareFile { get; set; }

    /// <summary>
    /// Optional firmware version (used in the package selection process to download the correct package from the server)
    /// </summary>
    public Version? FirmwareVersion { get; set; }

    /// <summary>
    /// Optional standby image filename
    /// </summary>
    public string? StandbyImageFile { get; set; }

    /// <summary>
    /// Optional fonts filename
    /// </summary>
    public string? FontsFile { get; set; }

    /// <summary>
    /// Optional Lua filename
    /// </summary>
    public string? LuaFile { get; set; }


    /// <summary>
    /// Optional Custom Lua filename
    /// </summary>
    public string? CustomLuaFile { get; set; }

    /// <summary>
    /// Optional VCM filename
    /// </summary>
    public string? VCMFile { get; set; }

    /// <summary>
    /// Optional 'unified package' filename
    /// </summary>
    public string? PackageFile { get; set; }

    /// <summary>
    /// Optional 'unified package' version (used in the package selection process to download the correct package from the server)
    /// </summary>
    public Version? PackageVersion { get; set; }

    /// <summary>
    /// Optional check in the device to verify that the version being upgraded is not the same or lower.
    /// </summary>
    public bool PackageDowngradeCheck { get; set; }

    /// <summary>
    /// Prepare all steps, read files, etc.
    /// </summary>
    /// <param name="deviceContext"></param>
    public async Task Prepare(DeviceContext? deviceContext = null)
    {
            
        // Prepare appends to the step lists without clearing them, so a second call duplicates
        // every step. If a file read throws, the steps added before it stay in the lists.
        if (!string.IsNullOrEmpty(BootloaderFile))
        {
            // The bootloader image is the only file placed in the mini-bootloader group.
            _miniBootloaderSteps.Add(new PackageStepMiniBootloader(PackageStepType.Bootloader, BootloaderFile, await GetFileData(BootloaderFile))
                {MiniBootloaderCommand = MINI_BOOTLOADER_COMMANDS.UPDATE_AUTO_BOOTLOADER});
        }

        if (!string.IsNullOrEmpty(FirmwareFile)) // normal firmware
        {
            // The firmware step is dropped only when a device context is given, the downgrade
            // check is on and the device reports this version as a downgrade. Without a device
            // context nothing is filtered.
            if (deviceContext == null || !PackageDowngradeCheck || !deviceContext.Thermostat.IsVersionDowngrade(FirmwareVersion))
                _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.Firmware, FirmwareFile, await GetFileData(FirmwareFile))
                    { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.UPDATE_APPLICATION });
        }

        if (!string.IsNullOrEmpty(PackageFile)) // firmware package
        {
            // Upload and validate are added or skipped together, with validate always directly
            // after the upload.
            if (deviceContext == null || !PackageDowngradeCheck || !deviceContext.Thermostat.IsVersionDowngrade(PackageVersion))
            {
                _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.Package, PackageFile, await GetFileData(PackageFile), PackageDowngradeCheck)
                    { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.UPDATE_PACKAGE });
                // This step carries no file, so its clone takes the content-less constructor.
                _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.PackageValidate)
                    { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.APPLY_UPDATE_PACKAGE });
            }
        }

        if (!string.IsNullOrEmpty(StandbyImageFile))
        {
            _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.StandbyImage, StandbyImageFile, await GetFileData(StandbyImageFile))
                { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.UPDATE_STANDBY_IMAGE });
        }

        if (!string.IsNullOrEmpty(FontsFile))
        {
            _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.Fonts, FontsFile, await GetFileData(FontsFile))
                { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.UPDATE_FONT });
        }

        if (!string.IsNullOrEmpty(LuaFile))
        {
            _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.Lua, LuaFile, await GetFileData(LuaFile))
                { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.UPDATE_LUA });
        }

        if (!string.IsNullOrEmpty(CustomLuaFile))
        {
            // Custom Lua uses the same device command as Lua; only the step type tells the two
            // apart.
            _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.CustomLua, CustomLuaFile, await GetFileData(CustomLuaFile))
                { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.UPDATE_LUA });
        }

        if (!string.IsNullOrEmpty(VCMFile))
        {
            _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.VCM, VCMFile, await GetFileData(VCMFile))
                { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.UPDATE_ZIGBEE });
        }

        if (!string.IsNullOrEmpty(DownloadLogFolder))
        {
            // The logs step carries a folder rather than file data, so no file is read here.
            _bootloaderSteps.Add(new PackageStepBootloader(PackageStepType.Logs, DownloadLogFolder)
                { AutoBootloaderCommand = AUTO_BOOTLOADER_COMMANDS.DOWNLOAD_LOGS });
        }
    }

    private async Task<PackageFileData> GetFileData(string filename)
    {
        if (!_packageFileDatas.ContainsKey(filename))
        {
            byte[] data = await File.ReadAllBytesAsync(filename);
            _packageFileDatas[filename] = new PackageFileData(data);
        }

        return _packageFileDatas[filename];
    }

    /// <summary>
    /// Clone steps for one specific download
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public IList<PackageStep> CloneSteps(CancellationToken cancellationToken)
    {
        var results = new List<PackageStep>();
        // The resulting order is reboot to mini-bootloader, mini-bootloader steps, reboot to
        // bootloader, bootloader steps, reboot to application. For example, with only FirmwareFile
        // set the list has three steps: reboot to bootloader, firmware, reboot to application.
        if (_miniBootloaderSteps.Count > 0)
        {
            results.Add(new PackageStepRebootToMiniBootloader());
            results.AddMany(_miniBootloaderSteps.ToArray());
        }

        if (_bootloaderSteps.Count > 0)
        {
            results.Add(new PackageStepRebootToBootloader());
            results.AddMany(_bootloaderSteps.ToArray());
        }

        // An empty package yields an empty list, with no reboot to application.
        if (results.Count > 0)
        {
            results.Add(new PackageStepRebootToApplication());
        }

        // Every step, reboot steps included, is cloned with this download's token, so State and
        // Duration set during one download never reach another. The file bytes are still shared by
        // reference across clones.
        return results.Select(step => step.Clone(cancellationToken)).ToArray();
    }

    /// <summary>
    /// Create a clone from the existing package
    /// </summary>
    /// <returns></returns>
    public Package Clone()
    {
        // Only the settings are copied; steps and the file cache are not, so the clone needs its
        // own Prepare, which reads the files again.
        return new Package
        {
            DownloadLogFolder = DownloadLogFolder,
            BootloaderFile = BootloaderFile,
            FirmwareFile = FirmwareFile,
            FirmwareVersion = FirmwareVersion,
            StandbyImageFile = StandbyImageFile,
            FontsFile = FontsFile,
            LuaFile = LuaFile,
            CustomLuaFile = CustomLuaFile,
            VCMFile = VCMFile,
            PackageFile = PackageFile,
            PackageVersion = PackageVersion,
            PackageDowngradeCheck = PackageDowngradeCheck
        };
    }
}
