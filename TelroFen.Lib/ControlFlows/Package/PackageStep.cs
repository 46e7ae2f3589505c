namespace TelroFen.Lib.ControlFlows.Package;

using System.Threading;
using Extensions;

/// <summary>
/// Describes a package step for firmware update (in device)
/// </summary>
public abstract class PackageStep
{
    /// <summary>
    /// Base constructor
    /// </summary>
    /// <param name="type"></param>
    public PackageStep(PackageStepType type)
    {
        // Used for steps with no content, such as package validate and the reboot steps.
        Type = type;
        PackageDowngradeCheck = false;
    }

    /// <summary>
    /// Constructor for "Folder" content
    /// </summary>
    /// <param name="type"></param>
    /// <param name="folder"></param>
    public PackageStep(PackageStepType type, string folder)
    {
        Type = type;
        Folder = folder;
        PackageDowngradeCheck = false;
    }

    /// <summary>
    /// Constructor for "File" content
    /// </summary>
    /// <param name="type"></param>
    /// <param name="filename"></param>
    /// <param name="fileData"></param>
    public PackageStep(PackageStepType type, string filename, PackageFileData fileData)
    {
        Type = type;
        Filename = filename;
        FileData = fileData;
        PackageDowngradeCheck = false;
    }


    /// <summary>
    /// Constructor for "File" content
    /// </summary>
    /// <param name="type"></param>
    /// <param name="filename"></param>
    /// <param name="fileData"></param>
    /// <param name="packageDowngradeCheck"></param>
    public PackageStep(PackageStepType type, string filename, PackageFileData fileData, bool packageDowngradeCheck)
    {
        Type = type;
        Filename = filename;
        FileData = fileData;
        // This is the only constructor that sets the downgrade flag; Prepare passes it for the
        // package upload step only.
        PackageDowngradeCheck = packageDowngradeCheck;
    }

    /// <summary>
    /// Step type
    /// </summary>
    public PackageStepType Type { get; }

    /// <summary>
    /// Optional folder (download "all logs", etc...)
    /// </summary>
    public string? Folder { get; }

    /// <summary>
    /// Filename (not path) when uploading a file
    /// </summary>
    public string? Filename { get; private set; }

    /// <summary>
    /// File binary data
    /// </summary>
    public PackageFileData? FileData { get; }

    /// <summary>
    /// Step state (started, running, completed, error, etc.)
    /// </summary>
    public PackageStepState State { get; set; }

    /// <summary>
    /// Total time since step execution
    /// </summary>
    public TimeSpan? Duration { get; internal set; }

    /// <summary>
    /// Cancellation token (for canceling one download)
    /// </summary>
    public CancellationToken CancellationToken { get; protected set; }

    /// <summary>
    /// Version extracted from the filename (example: "UTWGB1_branch_main_1039.ebl")
    /// It is considered that the version is extracted from all text between the first and the last underscore.
    /// </summary>
    public Version? Version => Filename?.TryExtractVersion() ?? new Version();

    /// <summary>
    /// Check if it add to the thermostat for implement downgrade check.
    /// </summary>
    public bool PackageDowngradeCheck { get; set; } = false;

    /// <summary>
    /// Combines the given filename with the step folder
    /// </summary>
    /// <param name="filename"></param>
    public void CombineFilenameWithFolder(string filename)
    {
        // Only valid on a folder step: with Folder null, Path.Combine throws
        // ArgumentNullException. Colons become dashes because ':' is not allowed in Windows file
        // names, so "log 12:30" becomes "log 12-30". Filename then holds the combined path, and
        // Version reads from that path.
        Filename = Path.Combine(Folder!, filename.Replace(':', '-'));
    }

    /// <summary>
    /// clones the current step (for re-using the package in multiple devices at the same time)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token (for canceling one download)</param>
    /// <returns>a new step</returns>
    public abstract PackageStep Clone(CancellationToken cancellationToken);
}

/// <summary>
/// Describes a package step that is executed from the mini-bootloader
/// </summary>
public class PackageStepMiniBootloader : PackageStep
{
#pragma warning disable CS8618
    /// <summary>
    /// Filename when used for mini-bootloader command "update new application"
    /// </summary>
    /// <param name="type"></param>
    /// <param name="filename"></param>
    /// <param name="fileData"></param>
    public PackageStepMiniBootloader(PackageStepType type, string filename, PackageFileData fileData) : base(type, filename, fileData)
    {
    }
    /// <summary>
    /// Filename when used for mini-bootloader command "update new application"
    /// </summary>
    /// <param name="type"></param>
    /// <param name="filename"></param>
    /// <param name="fileData"></param>
    /// <param name="packageDowngradeCheck"></param>
    public PackageStepMiniBootloader(PackageStepType type, string filename, PackageFileData fileData, bool packageDowngradeCheck) : base(type, filename, fileData, packageDowngradeCheck)
    {
    }

    /// <summary>
    /// Command when used for mini-bootloader command "direct command"
    /// </summary>
    public MINI_BOOTLOADER_COMMANDS MiniBootloaderCommand { get; set; }

    /// <summary>
    /// clones the current step (for re-using the package in multiple devices at the same time)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token (for canceling one download)</param>
    /// <returns>a new step</returns>
    public override PackageStepMiniBootloader Clone(CancellationToken cancellationToken)
    {
        // Mini-bootloader steps are always cloned as file steps, relying on Filename and FileData
        // being set, which is the only way Prepare creates them. The clone shares the same
        // PackageFileData and starts with default State and no Duration.
        return new PackageStepMiniBootloader(Type, Filename!, FileData!, PackageDowngradeCheck)
        {
            MiniBootloaderCommand = MiniBootloaderCommand,
            CancellationToken = cancellationToken
        };
    }
#pragma warning restore CS8618
}


/// <summary>
/// Describes a package step that is executed from the bootloader
/// </summary>
public class PackageStepBootloader : PackageStep
{
    /// <summary>
    /// Constructor for steps without content
    /// </summary>
    /// <param name="type"></param>
    public PackageStepBootloader(PackageStepType type) : base(type)
    {
    }

    /// <summary>
    /// Constructor for "Folder" content
    /// </summary>
    /// <param name="type"></param>
    /// <param name="folder"></param>
    public PackageStepBootloader(PackageStepType type, string folder) : base(type, folder)
    {
    }

    /// <summary>
    /// Constructor for "File" content
    /// </summary>
    /// <param name="type"></param>
    /// <param name="filename"></param>
    /// <param name="fileData"></param>
    public PackageStepBootloader(PackageStepType type, string filename, PackageFileData fileData) : base(type, filename, fileData)
    {
    }

    /// <summary>
    /// Constructor for "File" content
    /// </summary>
    /// <param name="type"></param>
    /// <param name="filename"></param>
    /// <param name="fileData"></param>
    /// <param name="packageDowngradeCheck"></param>
    public PackageStepBootloader(PackageStepType type, string filename, PackageFileData fileData, bool packageDowngradeCheck) : base(type, filename, fileData, packageDowngradeCheck)
    {
    }

    /// <summary>
    /// Command when used for bootloader command "auto bootloader operation"
    /// </summary>
    public AUTO_BOOTLOADER_COMMANDS AutoBootloaderCommand { get; set; }

    /// <summary>
    /// clones the current step (for re-using the package in multiple devices at the same time)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token (for canceling one download)</param>
    /// <returns>a new step</returns>
    public override PackageStepBootloader Clone(CancellationToken cancellationToken)
    {
        // Content is chosen in the order file, folder, none. A folder step whose Filename was set
        // by CombineFilenameWithFolder still has no FileData, so it is cloned as a plain folder
        // step and the combined filename is not carried over.
        if (!string.IsNullOrEmpty(Filename) && FileData != null)
        {
            // PackageDowngradeCheck is passed through so the package upload step keeps its flag in
            // every clone.
            return new PackageStepBootloader(Type, Filename, FileData, PackageDowngradeCheck)
            {
                AutoBootloaderCommand = AutoBootloaderCommand,
                CancellationToken = cancellationToken
            };
        }
        else if (!string.IsNullOrEmpty(Folder))
        {
            return new PackageStepBootloader(Type, Folder!)
            {
                AutoBootloaderCommand = AutoBootloaderCommand,
                CancellationToken = cancellationToken
            };
        }

        // Reached for content-less steps such as package validate, and also for a step that has a
        // Filename but no FileData and no Folder.
        return new PackageStepBootloader(Type)
        {
            AutoBootloaderCommand = AutoBootloaderCommand,
            CancellationToken = cancellationToken
        };
    }
}

/// <summary>
/// Describes a package step that is executed in the bootloader, to reboot in "mini-bootloader state"
/// </summary>
public class PackageStepRebootToMiniBootloader : PackageStep
{
    /// <summary>
    /// Construct a reboot bootloader -> mini-bootloader state
    /// </summary>
    public PackageStepRebootToMiniBootloader() : base(PackageStepType.BootMiniBootloader)
    {
    }

    /// <summary>
    /// clones the current step (for re-using the package in multiple devices at the same time)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token (for canceling one download)</param>
    /// <returns>a new step</returns>
    public override PackageStepRebootToMiniBootloader Clone(CancellationToken cancellationToken)
    {
        // Reboot steps carry no content, so only the new token has to be set.
        return new PackageStepRebootToMiniBootloader
        {
            CancellationToken = cancellationToken
        };
    }
}

/// <summary>
/// Describes a package step that is executed in the mini-bootloader, to reboot in "bootloader state"
/// </summary>
public class PackageStepRebootToBootloader : PackageStep
{
    /// <summary>
    /// Construct a reboot mini-bootloader -> bootloader state
    /// </summary>
    public PackageStepRebootToBootloader() : base(PackageStepType.BootBootloader)
    {
    }

    /// <summary>
    /// clones the current step (for re-using the package in multiple devices at the same time)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token (for canceling one download)</param>
    /// <returns>a new step</returns>
    public override PackageStepRebootToBootloader Clone(CancellationToken cancellationToken)
    {
        return new PackageStepRebootToBootloader
        {
            CancellationToken = cancellationToken
        };
    }
}

/// <summary>
/// Describes a package step that is executed to reboot in "application state"
/// </summary>
public class PackageStepRebootToApplication : PackageStep
{
    /// <summary>
    /// Construct a reboot xxx -> application state
    /// </summary>
    public PackageStepRebootToApplication() : base(PackageStepType.BootApplication)
    {
    }

    /// <summary>
    /// clones the current step (for re-using the package in multiple devices at the same time)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token (for canceling one download)</param>
    /// <returns>a new step</returns>
    public override PackageStepRebootToApplication Clone(CancellationToken cancellationToken)
    {
        // CloneSteps appends this step last whenever the list has any other step.
        return new PackageStepRebootToApplication
        {
            CancellationToken = cancellationToken
        };
    }
}
