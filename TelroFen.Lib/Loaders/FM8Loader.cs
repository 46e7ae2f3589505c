/*
 * Opens an FM8 package as a password-protected zip from a stream, loads its "uploader.ini" at
 * creation, and on later calls parses the contract that the ini names for a chosen update or
 * copies single entries to disk. Create is the only way in: it builds the ZipFile, reads the ini
 * into Ini, and turns any thrown failure into a TelroFenException result. ExtractContract relies
 * on that Ini and sets Contract and ContractName. ExtractArchive writes entries under
 * TemporaryFolderPath, a GUID-named folder under the system temp path that the constructor
 * creates.
 */
using System.Text.RegularExpressions;
using CSharpFunctionalExtensions;
using ICSharpCode.SharpZipLib.Zip;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders.FM8;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Loaders;

public class FM8Loader
{
    /// <summary>
    /// Splits a contract entry name: greedy NAME backtracks to the last dot followed by one to
    /// three letters or digits, so "BackupContract_Gamma_Foo.xml" gives NAME "Foo" and "a.b.cfg"
    /// gives NAME "a.b".
    /// </summary>
    private static readonly Regex _contractNameRegex =
        new("^(?<PREFIX>BackupContract_Gamma_)?(?<NAME>.*)(?<EXTENSION>\\.[a-zA-Z0-9]{1,3})", RegexOptions.Compiled);

    private readonly ZipFile _zipFile;

    /// <summary>
    /// Each loader gets its own new folder, so extractions from different packages do not collide.
    /// </summary>
    public string TemporaryFolderPath { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    private FM8Loader(ZipFile zipFile)
    {
        _zipFile = zipFile;
        if (!Directory.Exists(TemporaryFolderPath))
        {
            Directory.CreateDirectory(TemporaryFolderPath);
        }
    }

    public UploaderContract? Contract { get; private set; }
    public string ContractName { get; private set; }
    public UploaderIni? Ini { get; private set; }

    public static async Task<Result<FM8Loader, TelroFenException>> Create(Stream stream, string password)
    {
        try
        {
            var zipFile = new ZipFile(stream)
            {
                Password = password,
            };
            var loader = new FM8Loader(zipFile)
            {
            };
            // The ini is required; if it cannot be read, the error is returned and the loader is
            // dropped.
            var iniResult = await loader.ExtractIni();
            return !iniResult.IsSuccess ? iniResult.Error : loader;
        }
        catch (Exception ex)
        {
            // Exceptions are told apart only by message text, so a wrong password is reported
            // separately from any other unreadable archive.
            if (ex.Message.Contains("Invalid Password", StringComparison.OrdinalIgnoreCase))
            {
                return TelroFenExceptions.FM8InvalidPassword();
            }

            return TelroFenExceptions.FM8Invalid(ex);
        }
    }

    public async Task<Result<ResultEmpty, TelroFenException>> ExtractContract(string update)
    {
        // Cleared first, so a failed call leaves no contract from an earlier update behind.
        Contract = null;
        ContractName = string.Empty;
        var getCurrentConfigResult = Ini.GetCurrentConfig(update);
        if (getCurrentConfigResult.IsFailure)
        {
            return getCurrentConfigResult.Error;
        }

        if (string.IsNullOrEmpty(getCurrentConfigResult.Value.BackupRestoreContract))
        {
            return TelroFenExceptions.NoContractForSelectedUpdate(update);
        }

        if (_zipFile is null)
        {
            return TelroFenExceptions.FM8Invalid();
        }

        // Matches the configured entry name case-insensitively; SingleOrDefault throws if more
        // than one entry matches.
        var entry = _zipFile.OfType<ZipEntry>()
            .SingleOrDefault(e => e.Name.Equals(getCurrentConfigResult.Value.BackupRestoreContract, StringComparison.OrdinalIgnoreCase));
        if (entry is null || entry is null)
        {
            return TelroFenExceptions.FM8CannotReadCfgFile();
        }

        // FindEntry with ignoreCase true returns the entry's index, or -1 when absent.
        var entryIndex = _zipFile.FindEntry(entry.Name, true);
        if (entryIndex == -1)
        {
            return TelroFenExceptions.FM8CannotReadIniFile();
        }

        var fileEntry = _zipFile[entryIndex];
        if (fileEntry is null)
        {
            return TelroFenExceptions.FM8CannotReadIniFile();
        }

        using var stream = _zipFile.GetInputStream(fileEntry);
        if (stream is null)
        {
            return TelroFenExceptions.FM8CannotReadIniFile();
        }

        var uploaderCfgResult = await UploaderContract.Create(stream);
        if (uploaderCfgResult.IsSuccess)
        {
            var match = _contractNameRegex.Match(entry.Name);
            if (match.Success)
            {
                ContractName = match.Success ? match.Groups["NAME"].Value : entry.Name;
            }

            if (string.IsNullOrWhiteSpace(ContractName))
            {
                // Fallback when the name part of the match is empty or whitespace.
                ContractName = "UNDEFINED";
            }

            // Contract is set only after a successful parse.
            Contract = uploaderCfgResult.Value;
            return ResultEmpty.Empty;
        }

        return uploaderCfgResult.Error;
    }

    public async Task ExtractArchive(string file)
    {
        if (!Directory.Exists(TemporaryFolderPath))
        {
            Directory.CreateDirectory(TemporaryFolderPath);
        }

        // The entry is looked up by its full name, ignoring case.
        var fileIndex = _zipFile.FindEntry(file, true);
        var fileEntry = _zipFile[fileIndex];

        var extractedFilePath = Path.GetFullPath(Path.Combine(TemporaryFolderPath, file));
        // The trailing separator makes a sibling folder such as "<temp>x", which shares the text
        // prefix, fail the check.
        var baseFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(TemporaryFolderPath)) + Path.DirectorySeparatorChar;
        if (!extractedFilePath.StartsWith(baseFolder, StringComparison.Ordinal))
        {
            throw new IOException($"Entry '{file}' resolves outside of the extraction folder.");
        }

        // An already extracted file is reused and not rewritten.
        if (File.Exists(extractedFilePath))
        {
            return;
        }

        using var stream = _zipFile.GetInputStream(fileEntry);

        // The whole entry is buffered in memory; the parent folder is created so names with
        // subfolders can be written.
        var bytes = await stream.ReadToEnd();
        Directory.CreateDirectory(Path.GetDirectoryName(extractedFilePath)!);
        await File.WriteAllBytesAsync(extractedFilePath, bytes);
    }

    private async Task<Result<ResultEmpty, TelroFenException>> ExtractIni()
    {
        // Only an entry named exactly "uploader.ini", ignoring case, is accepted.
        var fileIndex = _zipFile?.FindEntry("uploader.ini", true) ?? -1;
        if (fileIndex == -1)
        {
            return TelroFenExceptions.FM8CannotReadIniFile();
        }

        var fileEntry = _zipFile[fileIndex];
        using var stream = _zipFile.GetInputStream(fileEntry);

        var result = await UploaderIni.Create(stream);
        if (result.IsSuccess)
        {
            Ini = result.Value;
            return ResultEmpty.Empty;
        }

        return result.Error;
    }
}
